/*
 * Gives every engine shared plumbing: a static registry of live engines, USB arrival and removal
 * handling, and a cancellation token source for background work. A static constructor subscribes
 * OnDeviceNotify to the USB notifier and starts it on the thread pool. Each notification is
 * reduced to a connected or disconnected state per serial number and dropped if that state is
 * already recorded or the vendor id does not match. Arrivals raise DeviceAdded; removals first
 * shut down any registered engine with that serial number and then raise DeviceRemoved.
 * ResetCancellationToken must run before background tasks are registered, since those calls go
 * straight to CancellationTokenSource.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.UsbNotifier;
using DeviceNotify = LibUsbDotNet.DeviceNotify;

namespace SolbeLor.BaseEngine.Engine;

internal abstract class EngineBase : IEngineBase
{
    internal static bool EnableDeviceReset { get; set; } = true;

    /// <summary>
    /// When true, notifications for an engine whose IsReconnecting is true are logged and dropped.
    /// </summary>
    internal static bool SkipDeviceEventsOnReconnect { get; set; } = true;

    /// <summary>
    /// Last seen connection state per serial number, shared by all engines and used to drop
    /// repeated notifications.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, bool> KnownDeviceStates = new();

    internal static bool FailOnPowerDownSource { get; set; }

    /// <summary>
    /// Filled by every constructor and searched by serial number in OnDeviceNotify; ShutDown(bool)
    /// removes an entry.
    /// </summary>
    private static readonly List<IEngine> Instances = [];

    private static readonly object DeviceChangeLock = new();

    private bool isActive;

    static EngineBase()
    {
        // The handler is attached before Initialize, so notifications raised during initialization
        // already reach OnDeviceNotify.
        Task.Run(() =>
        {
            BaseUsbNotifier.DeviceNotify += static (_, e) => OnDeviceNotify(e);
            BaseUsbNotifier.Initialize();
        });
    }

    public static event EventHandler<EventArgs<DeviceInformation>> DeviceAdded;
    public static event EventHandler<EventArgs<(DeviceInformation Device, RemoveType RemoveType)>> DeviceRemoved;

    public static void Cleanup()
    {
        BaseUsbNotifier.Cleanup();
    }

    public abstract bool SupportGroundLoopMeasurement { get; }
    public abstract bool HasLedIndicators { get; }

    public CommandPool CommandPool { get; }
    public virtual int HardwareTimeout => CommonDefinitions.HardwareTimeout;
    public virtual bool CheckForPhaseShiftError { get; protected set; }
    internal virtual IMeasurementSamplesMask MeasurementSamplesMask { get; } = new MeasurementSamplesMask();

    public virtual int RxBufferFactor
    {
        get => rxBufferFactor;
        set
        {
            // The range is inclusive: 4 and 64 are accepted, 3 or 65 throw and leave the stored
            // value unchanged.
            if (value is < 4 or > 64)
            {
                throw new ArgumentOutOfRangeException(string.Format(Exceptions.ValueMustBeBetween, 4, 64));
            }

            rxBufferFactor = value;
            OnRxBufferFactorChanged();
        }
    }

    public BackgroundTaskTokenSource CancellationTokenSource { get; protected set; }

    public CancellationToken CancellationToken { get; protected set; }
    public event EventHandler EngineCancelled;

    public bool IsActive
    {
        get => isActive;
        internal set
        {
            // Assigning the current value raises no event.
            if (isActive == value) { return; }

            isActive = value;
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler IsActiveChanged;

    [ExcludeFromCodeCoverage]
    public string SerialNumber { get; protected set; }

    public IEngineCommands EngineCommands { get; private set; }

    public bool ForceDeviceReset { get; set; }
    private int rxBufferFactor = 32;

    protected EngineBase(string serialNumber)
    {
        // The cast throws InvalidCastException unless the concrete class implements IEngine.
        Instances.Add((IEngine)this);
        SerialNumber = serialNumber;
        // CreateCommands is a virtual call made before the derived constructor body runs, and
        // CreateCommandPool reads EngineCommands, so these two lines must stay in this order.
        EngineCommands = CreateCommands();
        CommandPool = CreateCommandPool();
    }

    ~EngineBase()
    {
        // Dispose(false) returns at once in this class, so the finalizer releases nothing here.
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public int RegisterBackgroundTask(object runner, [CallerMemberName] string method = null)
    {
        // Throws NullReferenceException if ResetCancellationToken has not yet created the source.
        return CancellationTokenSource.RegisterBackgroundTask(runner, method);
    }

    public bool CompleteBackgroundTask(int id)
    {
        return CancellationTokenSource.CompleteBackgroundTask(id);
    }

    internal virtual void ResetCancellationToken()
    {
        // A null source makes this comparison false, so only an existing, uncancelled source is
        // reset in place and keeps its earlier registration; otherwise a source is created or
        // reset and a new callback registered.
        if (CancellationTokenSource?.IsCancellationRequested == false)
        {
            CancellationTokenSource.ResetCancel();
            return;
        }

        if (CancellationTokenSource is null)
        {
            // Exceptions from background tasks are wrapped in an EngineException keeping the
            // original as inner exception and reported for this engine.
            CancellationTokenSource = new BackgroundTaskTokenSource(exp => VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(new EngineException(exp.SourceException.Message, exp.SourceException))));
        }
        else
        {
            CancellationTokenSource.Reset();
        }

        CancellationToken = CancellationTokenSource.Token;
        // Registered on each new or reset token: cancellation logs and raises EngineCancelled.
        CancellationToken.Register(() =>
        {
            Log.Write(() => LogMessages.EngineTokenCanceled, LogSubject.Engine, LogLevel.Debug, this);
            EngineCancelled?.Invoke(this, EventArgs.Empty);
        });
    }

    protected internal virtual void ShutDown(bool checkForDispose)
    {
        // Removing the engine from Instances means later removal notifications no longer shut it
        // down.
        EngineCommands = null!;
        Instances?.Remove((IEngine)this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing is false)
        {
            return;
        }

        CancellationTokenSource?.Dispose();
        // Dropping all subscribers keeps this object from holding onto their owners after
        // disposal.
        IsActiveChanged = null;
        EngineCancelled = null;
    }

    protected CommandPool CreateCommandPool()
    {
        return new CommandPool(EngineCommands);
    }

    private static void OnDeviceNotify(DeviceNotifyEventArgs notifyEventArgs)
    {
        lock (DeviceChangeLock)
        {
            // Arrival maps to true; every other event type, including both removal kinds, maps to
            // false.
            bool isConnected = notifyEventArgs.EventType == DeviceNotify.EventType.DeviceArrival;

            // Two arrivals in a row for one serial number: the first stores true, the second
            // matches it and returns here, so only one DeviceAdded is raised.
            if (KnownDeviceStates.ContainsKey(notifyEventArgs.SerialNumber) && KnownDeviceStates[notifyEventArgs.SerialNumber] == isConnected) { return; }

            _ = KnownDeviceStates.AddOrUpdate(notifyEventArgs.SerialNumber, _ => isConnected, (_, _) => isConnected);
        }

        Log.Write(() => $"{notifyEventArgs.EventType}: {notifyEventArgs.SerialNumber}; {notifyEventArgs.ProductId:X}, {notifyEventArgs.VendorId:X}", LogSubject.Hardware, LogLevel.Debug, null);

        // The state was already recorded above, so notifications from other vendors still update
        // KnownDeviceStates before being dropped here.
        if (notifyEventArgs.VendorId != 5485)
        {
            return;
        }

        try
        {
            // Null when no registered engine has this serial number, and no engine is then shut
            // down.
            var engine = Instances.FirstOrDefault(i => notifyEventArgs.SerialNumber == i.SerialNumber);
            if (engine is { IsReconnecting: true } && SkipDeviceEventsOnReconnect)
            {
                Log.Write(() => $"{nameof(IEngine.IsReconnecting)} -> {notifyEventArgs.EventType}: {notifyEventArgs.SerialNumber}", LogSubject.Hardware, LogLevel.Debug, null);

                return;
            }

            if (notifyEventArgs.EventType == DeviceNotify.EventType.DeviceArrival)
            {
                // A serial number containing '&' is replaced by
                // DeviceDefinitions.DeviceWithUnknownSerialNumber, and the product id doubles as
                // the device type.
                var device = new DeviceInformation(notifyEventArgs.SerialNumber.Contains('&') ? DeviceDefinitions.DeviceWithUnknownSerialNumber : notifyEventArgs.SerialNumber, notifyEventArgs.Name, (DeviceType)notifyEventArgs.ProductId, DeviceConnectionType.UsbWcid, (uint)notifyEventArgs.VendorId, (uint)notifyEventArgs.ProductId, notifyEventArgs.FirmwareVersion);
                DeviceAdded.RaiseAsync(null, device);
            }
            else if (notifyEventArgs.EventType is DeviceNotify.EventType.DeviceRemovePending or DeviceNotify.EventType.DeviceRemoveComplete)
            {
                // A failing ShutDown is reported, but DeviceRemoved is still raised afterwards.
                try
                {
                    engine?.ShutDown();
                }
                catch (Exception exp)
                {
                    VnaErrorHandler.OnEngineException(engine, ExceptionDispatchInfo.Capture(exp));
                }

                var device = new DeviceInformation(notifyEventArgs.SerialNumber.Contains('&') ? DeviceDefinitions.DeviceWithUnknownSerialNumber : notifyEventArgs.SerialNumber, notifyEventArgs.Name, (DeviceType)notifyEventArgs.ProductId, DeviceConnectionType.UsbWcid, (uint)notifyEventArgs.VendorId, (uint)notifyEventArgs.ProductId, notifyEventArgs.FirmwareVersion);
                // RemoveComplete is reported as RemoveType.Exit and RemovePending as
                // RemoveType.Remove.
                DeviceRemoved.RaiseAsync(null, (device, notifyEventArgs.EventType == DeviceNotify.EventType.DeviceRemoveComplete ? RemoveType.Exit : RemoveType.Remove));
            }
        }
        catch (Exception exp)
        {
            // Any other failure is reported without an engine, because the engine lookup may be
            // what failed.
            VnaErrorHandler.OnEngineException(null, ExceptionDispatchInfo.Capture(exp));
        }
    }

    protected abstract bool ResetDevice();

    protected abstract IEngineCommands CreateCommands();

    protected abstract void OnRxBufferFactorChanged();
}
