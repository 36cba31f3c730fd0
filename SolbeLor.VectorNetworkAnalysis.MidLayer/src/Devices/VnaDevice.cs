/*
 * Tracks a network analyzer entry: who holds it, its status, description and color, with
 * property-change notifications raised only when a value really changes. Lock claims the device
 * through the device manager and broadcasts the new user and status over static global system
 * events, and Release clears both and broadcasts again. Every instance subscribes to those same
 * static events, so each copy picks up user and status changes that name its serial number. Open
 * locks the device, picks the hardware-family opener by device group, ties the release to the
 * handler's readiness or shutdown, and raises thread-pool minimums.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.FRAnalyzer.MidLayer;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Manager.Items;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;

namespace SolbeLor.VectorNetworkAnalysis.MidLayer.Devices;

public class VnaDevice : DeviceItem, IVnaDevice
{
    /// <summary>
    /// These events are static and shared by all instances; the constructor subscribes the instance
    /// and DisposeAsync must unsubscribe it, or the static event keeps the instance reachable and
    /// reacting.
    /// </summary>
    private static readonly GlobalSystemEvent GetCurrentUserEvent = new(CommonBodeDefinitions.GetCurrentUserEventId);
    private static readonly GlobalSystemEvent<CurrentDeviceUser> CurrentUserEvent = new(CommonBodeDefinitions.CurrentUserEventId);
    private static readonly GlobalSystemEvent<DeviceStatusChangedEventArgs> DeviceStatusChangedEvent = new(CommonBodeDefinitions.DeviceStatusChangedEventId);
    private string _description;
    private string _color;
    private string _currentUser;
    private DeviceStatus _status;
    private IAsyncDisposable _deviceStatusWatcher;

    public string Name { get; }
    public string Description { get => _description; internal set {
        if (string.Equals(_description, value, StringComparison.Ordinal))
            return;
        _description = value;
        OnPropertyChanged(nameof(Description));
    }}
    public string Color { get => _color; internal set {
        if (string.Equals(_color, value, StringComparison.Ordinal))
            return;
        _color = value;
        OnPropertyChanged(nameof(Color));
    }}
    public string CurrentUser { get => _currentUser; protected internal set {
        if (string.Equals(_currentUser, value, StringComparison.Ordinal)) 
            return;
        _currentUser = value;
        OnPropertyChanged(nameof(CurrentUser));
    }}
    /// <summary>
    /// StatusDescription is derived from _status, so it is announced alongside Status on every real
    /// change.
    /// </summary>
    public DeviceStatus Status { get => _status; set {
        if( _status == value )
            return;
        _status = value;
        OnPropertyChanged(nameof(StatusDescription));
        OnPropertyChanged(nameof(Status));
    }}

    public string StatusDescription => _status.GetFriendlyName();

    public DeviceInformation Hardware { get; }
   
    public virtual DeviceConnectionType Connection => Hardware.Connection;
    public VnaDeviceManager DeviceManager { get; }

    /// <summary>
    /// The watcher is owned by this device and is disposed in DisposeAsync.
    /// </summary>
    internal IAsyncDisposable DeviceStatusWatcher { get => _deviceStatusWatcher;
        set { if (Equals(_deviceStatusWatcher, value)) return;
            _deviceStatusWatcher = value;
            OnPropertyChanged(nameof(DeviceStatusWatcher));
        } }

    internal VnaDevice(DeviceInformation info, VnaDeviceManager deviceManager, string description = null, string color = null, string currentUser = null, DeviceStatus status = default)
        : base(info.Type, info.SerialNumber)
    {
        Hardware = info;
        Name = info.Name;
        Description = description;
        Color = color;
        CurrentUser = currentUser;
        Status = status;
        DeviceManager = deviceManager;

        // Each instance, including clones, adds its own handlers, so one broadcast reaches every
        // copy of a device.
        CurrentUserEvent.Raised += CurrentUserEvent_Raised;
        DeviceStatusChangedEvent.Raised += DeviceStatusChangedEvent_Raised;
        GetCurrentUserEvent.Raised += GetCurrentUserEvent_Raised;
    }

   
    

    public virtual bool Lock(string user)
    {
        // A user string without '@' is decorated with the major.minor version of the entry
        // assembly (or the executing assembly when there is none, "v?" if no version) and the
        // machine name, e.g. "op" becomes "op 3.2 @ LAB01".
        if (!user.Contains('@'))
        {
            string v = Assembly.GetEntryAssembly() == null
                ? Assembly.GetExecutingAssembly().GetName().Version?.ToString(2) ?? "v?"
                : Assembly.GetEntryAssembly()?.GetName().Version?.ToString(2) ?? "v?";
            user = $"{user} {v} @ {Environment.MachineName}";
        }
        
        // CurrentUser is set before DeviceManager.LockDevice is called, so the device passed in
        // already carries the new user; on failure the previous value is restored and no events
        // are raised.
        var currentUser = CurrentUser;
        CurrentUser = user;
        Log.Write(() => $"{nameof(Lock)} @ {this.SerialNumber} [{user}]", LogGroupDefinitions.HardwareGroup, LogLevel.Debug);
        if (!DeviceManager.LockDevice(this))
        {
            CurrentUser = currentUser;
            return false;
        }

        // Status and both broadcasts follow only a successful lock.
        Status = DeviceStatus.LockedForLocal;

        CurrentUserEvent.Raise(new CurrentDeviceUser
        {
            SerialNumber = SerialNumber,
            CurrentUser = user
        });
        DeviceStatusChangedEvent.Raise(new DeviceStatusChangedEventArgs
        {
            SerialNumber = SerialNumber,
            DeviceStatus = Status
        });
        return true;
    }

    /// <summary>
    /// Whatever the manager does with forceRelease, the local user and status are cleared and
    /// broadcast, so all instances with this serial number see the device as free.
    /// </summary>
    public virtual void Release(bool forceRelease = false)
    {
        Log.Write(() => $"Release @ {this.SerialNumber}", LogGroupDefinitions.HardwareGroup, LogLevel.Debug);
        DeviceManager.ReleaseDevice(this, forceRelease);
        CurrentUser = null;
        Status = DeviceStatus.Free;
        CurrentUserEvent.Raise(new CurrentDeviceUser
        {
            SerialNumber = SerialNumber,
            CurrentUser = null
        });
        DeviceStatusChangedEvent.Raise(new DeviceStatusChangedEventArgs
        {
            SerialNumber = SerialNumber,
            DeviceStatus = Status
        });
    }

    public virtual bool IsUpgradeRequired() => false;

    public virtual void OpenUpgradePage() { }

    public virtual IMeasurementTaskHandler Open(string user, Action<double> engineStatusCallback = null,
        Action<double> internalCalibrationStatusCallback = null, bool enforceProgramming = false,
        bool initializeInBackground = false, ITaskPipeline pipeline = null, LogSettingsData logData = null)
    {
        // A failed Lock throws here, before the try block, so no Release is attempted for a lock
        // that was never taken; the message is just the name "IsInUse".
        if (IsInUse || !Lock(user))
            throw new InvalidOperationException(nameof(IsInUse));
        IMeasurementTaskHandler handler = null;
        try
        {
            // Each family's opener gets a different subset of the arguments: Bode500 takes no
            // calibration callback or background flag, Franeo only the engine callback and
            // background flag. An Unknown group is opened as a Bode100 only when the type is
            // Bode100 and the serial number is the unknown-serial marker, and that path passes no
            // enforceProgramming.
            handler = Hardware.Group switch
            {
                DeviceGroup.Bode100 => Bode100Device.Open(Hardware, (h, m) => new VnaMeasurementSuite<Bode100DeviceConfiguration>(h, m), engineStatusCallback,
                    internalCalibrationStatusCallback, enforceProgramming: enforceProgramming, initializeInBackground: initializeInBackground, pipeline: pipeline),
                DeviceGroup.Bode500 => Bode500Device.Open(Hardware, (h, m) => new VnaMeasurementSuite<Bode500DeviceConfiguration>(h, m), engineStatusCallback, pipeline),
                DeviceGroup.Franeo => FRAnalyzerDevice.Open(Hardware, engineStatusCallback, initializeInBackground: initializeInBackground),
                DeviceGroup.Unknown when Hardware.Type == Bode100Device.TypeOfBode100 && Hardware.SerialNumber == DeviceDefinitions.DeviceWithUnknownSerialNumber =>
                    Bode100Device.Open(Hardware, (h, m) => new VnaMeasurementSuite<Bode100DeviceConfiguration>(h, m), engineStatusCallback, internalCalibrationStatusCallback, initializeInBackground: initializeInBackground, pipeline: pipeline),
                _ => throw new InvalidOperationException(nameof(Hardware.Group))
            };

            return handler;
        }
        catch (Exception)
        {
            Release();
            throw;
        }
        finally
        {
            // The finally block also runs after a normal return: a null handler or one not
            // reporting Ready releases the lock at once, otherwise the release is deferred until
            // the handler signals ShutDownCompleted.
            if (handler is not { IsHardwareReady: HardwareReady.Ready })
                Release();
            else
                handler.ShutDownCompleted += (_, _) => Release();
            // Thread-pool minimums are raised to three threads per active device across all three
            // families and never lowered; e.g. 5 active devices and a worker minimum of 8 give 15.
            int activeDevices = Bode100Device.ActiveDevicesCount +
                                FRAnalyzerDevice.ActiveDevicesCount;
            activeDevices += Bode500Device.ActiveDevicesCount;
            ThreadPool.GetMinThreads(out int workerThreads, out int completionPortThreads);
            int newWorkerThreads = Math.Max(workerThreads, activeDevices * 3);
            int newCompletionPortThreads = Math.Max(completionPortThreads, activeDevices * 3);
            // SetMinThreads is called only when the worker minimum grows, so a larger
            // completion-port value alone is not applied.
            if (newWorkerThreads > workerThreads)
            {
                Log.Write(() => string.Format(LogMessages.IncreaseThreadPoolMinThreads, workerThreads,
                    newWorkerThreads, completionPortThreads, newCompletionPortThreads));
                ThreadPool.SetMinThreads(newWorkerThreads, newCompletionPortThreads);
            }
        }
    }

    public IMeasurementSuite CreateSuite(IMeasurementTaskHandler measurementTaskHandler, MeasurementMode mode) =>
        CommonHelper.CreateSuite(measurementTaskHandler, mode);

    /// <summary>
    /// The clone shares the same DeviceInformation but belongs to the given manager and subscribes
    /// to the static events on its own.
    /// </summary>
    public virtual VnaDevice Clone(VnaDeviceManager manager) =>
        new(Hardware, manager, Description, Color, CurrentUser, Status);

    /// <summary>
    /// Unsubscribing first stops this instance from reacting to broadcasts while the watcher and
    /// base class are being disposed.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        CurrentUserEvent.Raised -= CurrentUserEvent_Raised;
        DeviceStatusChangedEvent.Raised -= DeviceStatusChangedEvent_Raised;
        GetCurrentUserEvent.Raised -= GetCurrentUserEvent_Raised;
        if(DeviceStatusWatcher is not null)
            await DeviceStatusWatcher.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Answers a broadcast query by re-raising its current user; its own CurrentUserEvent handler
    /// then receives the same value, which the equality check in the setter ignores.
    /// </summary>
    private void GetCurrentUserEvent_Raised(object sender, EventArgs<object> e)
    {
        Log.Write(() => $"=====> {nameof(GetCurrentUserEvent)} of device {SerialNumber}: {CurrentUser}", LogGroupDefinitions.RemoteDeviceManagementGroup, LogLevel.Debug, this);
        CurrentUserEvent.Raise(new CurrentDeviceUser
        {
            SerialNumber = SerialNumber,
            CurrentUser = CurrentUser
        });
    }

    /// <summary>
    /// Every status broadcast is logged, even for other devices, but Status changes only when the
    /// serial number matches, ignoring case.
    /// </summary>
    private void DeviceStatusChangedEvent_Raised(object sender, DeviceStatusChangedEventArgs e)
    {
        Log.Write(() => $"{nameof(DeviceStatusChangedEvent)} of device {e.SerialNumber} changed to {e.DeviceStatus.GetFriendlyName()}", LogGroupDefinitions.RemoteDeviceManagementGroup, LogLevel.Info);
        if (SerialNumber.Equals(e.SerialNumber, StringComparison.OrdinalIgnoreCase))
            Status = e.DeviceStatus;
    }

    /// <summary>
    /// A null user broadcast by Release clears CurrentUser on every instance with the matching
    /// serial number.
    /// </summary>
    private void CurrentUserEvent_Raised(object sender, CurrentDeviceUser e)
    {
        if (!SerialNumber.Equals(e.SerialNumber, StringComparison.OrdinalIgnoreCase)) 
            return;
        CurrentUser = e.CurrentUser;
    }
}
