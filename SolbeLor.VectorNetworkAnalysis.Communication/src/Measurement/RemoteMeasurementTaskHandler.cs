/*
 * Drives measurements on a remote analyzer over a SignalR hub connection, keeping a local mirror
 * of the device's state and a local record of the tasks it has sent. InitializeAsync connects,
 * initializes and reads the device settings, then opens two streams: an outgoing channel of
 * measurement configurations and an incoming stream of results. Tasks go from tasksQueued to
 * tasksMeasuring as ProcessQueueAsync writes them to the outgoing channel, and the reader loop
 * matches each result to the head of tasksMeasuring in order. A one-shot timer repeatedly pings
 * the device; a ping that gets no answer within a second starts a probe of the device's management
 * port. Hub event handlers registered in the constructor update the mirrored properties and
 * forward device events and exceptions.
 */
#region

using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseMidLayer.Calibration.Serialization;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseMidLayer.Properties;
using Microsoft.AspNetCore.SignalR.Client;
using Nito.AsyncEx;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;
using SolbeLor.VectorNetworkAnalysis.Communication.Hosting;
using SolbeLor.VectorNetworkAnalysis.Communication.Hubs;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

#endregion

namespace SolbeLor.VectorNetworkAnalysis.Communication.Measurement;

/// <summary>
/// Handles tasks to acquire measurement results from a remote device.
/// </summary>
public class RemoteMeasurementTaskHandler : IMeasurementTaskHandler, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Holds the subscriptions returned by DeviceHub.On in InitializeDeviceHub, so that
    /// Dispose(bool) can remove every handler at once.
    /// </summary>
    private readonly List<IDisposable> disposables = [];
    /// <summary>
    /// Stored by the constructor.
    /// </summary>
    private readonly Func<Task> connectionBrokenHandler;

    private bool isShuttingDown;

    /// <summary>
    /// One-shot timer (AutoReset false). Only CheckServerConnectionAsync restarts it, and only
    /// after a ping succeeds.
    /// </summary>
    private Timer serverConnectionCheckerTimer;
    /// <summary>
    /// Replaced on each ping. Its one-second timeout triggers the broken-connection recovery.
    /// </summary>
    private CancellationTokenSource serverConnectionCheckerTokenSource;
    private HardwareReady isHardwareReady = HardwareReady.Initialized;

    /// <summary>
    /// Serializes every change to the two task queues and to lastTask. Nito's AsyncLock is not
    /// reentrant, so a method must not call another locking method while it holds this lock.
    /// </summary>
    private readonly AsyncLock deviceLock = new();

    /// <summary>
    /// Set by OnEngineCancelAsync and run when the device raises EngineCanceled. ClearEngineCancel
    /// and the result-stream error paths reset it to null.
    /// </summary>
    private Action engineCancelledAction;

    /// <summary>
    /// Tasks created locally that have not yet been written to the outgoing channel.
    /// </summary>
    private readonly ConcurrentQueue<MeasurementTask> tasksQueued = [];
    /// <summary>
    /// Tasks already sent to the device, in sending order. The result reader assumes results come
    /// back in this same FIFO order.
    /// </summary>
    private readonly ConcurrentQueue<MeasurementTask> tasksMeasuring = [];

    private readonly AsyncLock recoverConnectionLock = new();

    /// <summary>
    /// In case of shutdown this is used to resolve all pending enqueue tasks.
    /// </summary>
    private Channel<RemoteMeasurementConfiguration> enqueueTaskChannel;

    /// <summary>
    /// Most recently enqueued task. The next new task is related to it through PrepareRelation, and
    /// ResetAsync can replace it.
    /// </summary>
    private MeasurementTask lastTask;
    /// <summary>
    /// Remembered so that a later InitializeAsync call without log settings reuses the previous
    /// ones.
    /// </summary>
    private LogSettingsData logSettingsData;
    private bool isInitialized;
    private int rxBufferFactor;
    private bool forceDetectorMeasurement;
    private static string LogSource => "RemoteDeviceManagement";

    /// <summary>
    /// Initializes a new instance of the <see cref="RemoteMeasurementTaskHandler"/> class.
    /// </summary>
    internal RemoteMeasurementTaskHandler(DeviceInformation device, string user, ushort measurementPort,
        Func<Task> connectionBrokenHandler)
    {
        // The hub connection is built for the measurement port. The management port is kept
        // separately because RecoverBrokenConnectionAsync probes the device through it.
        this.connectionBrokenHandler = connectionBrokenHandler;
        // Set true here, which makes IsConfiguredForCalibration false.
        IsConfiguredForMeasurement = true;
        Device = device;
        User = user;
        MeasurementPort = measurementPort;
        ManagementPort = device.GetDeviceManagementHubPort();

        DeviceHub = Host<MeasurementHub, MeasurementHubConfiguration>.GetHubConnection(device.GetDeviceIpAddress(),
            MeasurementPort, device.GetDeviceProtocolSchema(), false);

        // Handlers are attached before the connection is started in InitializeAsync, so no device
        // event is missed after the connection is up.
        InitializeDeviceHub();
    }

    #region Properties

    public List<IMeasurementSuite> ActiveSuites { get; } = [];
    public ITaskPipeline Pipeline { get; } = new MeasurementTaskPipeline();
    public List<ISamplesProcessor> SamplesProcessors { get; set; } = [];

    public event EventHandler CalibrationFinished;

    /// <summary>
    /// Gets a value indicating whether the device is active which means it is measuring.
    /// </summary>
    /// <value>
    /// 	<c>true</c> if this instance is active; otherwise, <c>false</c>.
    /// </value>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance is initialized.
    /// </summary>
    /// <value>
    /// 	<c>true</c> if this instance is initialized; otherwise, <c>false</c>.
    /// </value>
    public bool IsInitialized => isInitialized;

    /// <summary>
    /// Returns the current readiness level of the hardware.
    /// </summary>
    public HardwareReady IsHardwareReady
    {
        get => isHardwareReady;

        private set
        {
            // The event is raised only on a real change. Assigning the same readiness twice raises
            // nothing.
            if (isHardwareReady == value)
            {
                return;
            }

            isHardwareReady = value;
            IsHardwareReadyChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler IsHardwareReadyChanged;

    /// <summary>
    /// Gets the device.
    /// </summary>
    public DeviceInformation Device { get; }

    /// <summary>
    /// Gets the serial number.
    /// </summary>
    /// <value>
    /// The serial number.
    /// </value>
    public string SerialNumber => Device.SerialNumber;

    /// <summary>
    /// Gets the device type.
    /// </summary>
    /// <value>
    /// The type.
    /// </value>
    public Tools.Common.Devices.DeviceType DeviceType => Device.Type;

    /// <summary>
    /// Gets the name of the user.
    /// </summary>
    /// <value>
    /// The name of the user.
    /// </value>
    public string User { get; }

    /// <summary>
    /// Gets a value indicating whether this instance is source on.
    /// </summary>
    /// <value>
    /// 	<c>true</c> if this instance is source on; otherwise, <c>false</c>.
    /// </value>
    public bool IsSourceOn { get; private set; }

    public event EventHandler<EventArgs<bool>> IsSourceOnChanged;

    /// <summary>
    /// Gets the hardware revision.
    /// </summary>
    /// <value>
    /// The hardware revision.
    /// </value>
    public int HardwareRevision { get; private set; }

    /// <summary>
    /// Gets the hardware timeout in milliseconds.
    /// </summary>
    public int HardwareTimeout { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance is measurement programmed.
    /// </summary>
    /// <value>
    /// 	<c>true</c> if this instance is measurement programmed; otherwise, <c>false</c>.
    /// </value>
    public bool IsConfiguredForMeasurement { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance is configured for calibration.
    /// </summary>
    /// <value>
    /// 	<c>true</c> if this instance is configured for calibration; otherwise, <c>false</c>.
    /// </value>
    public bool IsConfiguredForCalibration => !IsConfiguredForMeasurement;

    /// <summary>
    /// Gets the internal calibration date.
    /// </summary>
    /// <value>
    /// The internal calibration date.
    /// </value>
    public DateTime InternalCalibrationDate { get; private set; }

    /// <summary>
    /// These values are read once from the device in InitializeAsync. They stay at their defaults
    /// until that call succeeds.
    /// </summary>
    public DateTime FactoryCalibrationDate { get; private set; }
    public ReceiverBandwidth MaxBandwidth { get; private set; }
    public ReceiverBandwidth MinBandwidth { get; private set; }
    public double fSAdc { get; private set; }
    public Dictionary<MinMaxValue, double> MinMaxValues { get; private set; }
    public Dictionary<double, PowerLimitsPoint> PowerLimits { get; private set; }
    public int QueueSize { get; private set; }
    /// <summary>
    /// This value and ForceDetectorMeasurement can change later through the device's
    /// "PropertyChanged" event.
    /// </summary>
    public int RxBufferFactor => rxBufferFactor;
    public bool ForceDetectorMeasurement => forceDetectorMeasurement;

    public MeasurementQueueState QueueState { get; private set; }

    public HubConnection DeviceHub { get; private set; }

    public bool IsRecoveringBrokenConnection { get; private set; }

    /// <summary>
    /// Gets the measurement port.
    /// </summary>
    public ushort MeasurementPort { get; }

    /// <summary>
    /// Gets the management port.
    /// </summary>
    public ushort ManagementPort { get; }

    #endregion

    #region Events

    /// <summary>
    /// Event that is raised when a measurement task is done.
    /// </summary>
    /// <value>
    /// The task done.
    /// </value>
    public event EventHandler<EventArgs<MeasurementTask>> TaskDone;

    public event EventHandler<CorruptSampleBlockEventArgs> CorruptSampleBlock;

    public event EventHandler<EventArgs<MeasurementTask>> PhaseShiftErrorDetected;

    public event EventHandler ShutDownCompleted;

    public event EventHandler ErrorDuringInternalCalibration;

    #endregion

    /// <summary>
    /// Initializes this instance.
    /// </summary>
    /// <returns></returns>
    public async Task<bool> InitializeAsync(Action<double> engineStatusCallback = null, LogSettingsData logData = null)
    {
        // A null argument falls back to the stored settings. A non-null argument replaces them for
        // later calls.
        logData ??= logSettingsData;
        logSettingsData = logData;

        // Start connection to the remote hub
        await DeviceHub.StartAsync().ConfigureAwait(false);
        // Authentication is started but not awaited here. It runs alongside initialization and the
        // channel setup and is awaited only after both are done.
        var authenticationTask = DeviceHub.AuthenticateDeviceAsync(SerialNumber);

        // Progress values are reported through engineStatusCallback at each stage of this method.
        engineStatusCallback?.Invoke(99.99992);

        var success = false;
        var retryCount = 0;
        // At most two attempts are made. If both time out, retryCount reaches 2 (0→1→2), and the
        // third pass disconnects, disposes and returns false. An explicit false from the device
        // ends at once without a retry.
        while (!success)
        {
            if (retryCount >= 2)
            {
                await DeviceHub.StopAsync().ConfigureAwait(false);
                await DeviceHub.DisposeAsync().ConfigureAwait(false);
                Dispose();
                return false;
            }

            try
            {
                // Each attempt gets its own 15-second limit. A timeout surfaces as
                // TaskCanceledException and is caught below. Other exceptions propagate to the
                // caller.
                var timeout = new CancellationTokenSource();
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                // Try to initialize
                success = await DeviceHub.InvokeAsync<bool>(MeasurementHub.Methods.Initialize, User, logData, timeout.Token)
                    .ConfigureAwait(false);
                // When the device refuses to initialize, it is asked to shut down before the
                // connection is stopped and disposed.
                if (!success)
                {
                    Log.Write(() => $"{MeasurementHub.Methods.Initialize}: {success}", LogSource, LogLevel.Warning);
                    await DeviceHub.InvokeAsync(MeasurementHub.Methods.ShutDownAsync).ConfigureAwait(false);
                    await DeviceHub.StopAsync().ConfigureAwait(false);
                    await DeviceHub.DisposeAsync().ConfigureAwait(false);

                    Dispose();
                    Log.Write(
                        () =>
                            $"{nameof(InitializeAsync)}:{MeasurementHub.Methods.Initialize} -> {nameof(success)}={success}",
                        LogSource, LogLevel.Error, this);
                    return false;
                }
            }
            catch (TaskCanceledException exception)
            {
                Log.Write(() => $"{nameof(InitializeAsync)} -> {nameof(success)}={success}", LogSource,
                    LogLevel.Error, this, exception);
            }

            // Also runs after a successful attempt, but then the loop condition ends the loop.
            retryCount++;
        }

        engineStatusCallback?.Invoke(99.99993);

        isShuttingDown = false;

        // Each device property is read with its own sequential hub call. Any failure here
        // propagates, and the connection checker is not started.
        IsSourceOn = await DeviceHub.InvokeAsync<bool>(MeasurementHub.Methods.GetIsSourceOn).ConfigureAwait(false);
        IsActive = await DeviceHub.InvokeAsync<bool>(MeasurementHub.Methods.GetIsActive).ConfigureAwait(false);
        HardwareTimeout = await DeviceHub.InvokeAsync<int>(MeasurementHub.Methods.GetHardwareTimeout).ConfigureAwait(false);
        HardwareRevision = await DeviceHub.InvokeAsync<int>(MeasurementHub.Methods.GetHardwareRevision).ConfigureAwait(false);
        InternalCalibrationDate = await DeviceHub.InvokeAsync<DateTime>(MeasurementHub.Methods.GetInternalCalibrationDate).ConfigureAwait(false);
        FactoryCalibrationDate = await DeviceHub.InvokeAsync<DateTime>(MeasurementHub.Methods.GetFactoryCalibrationDate).ConfigureAwait(false);
        MaxBandwidth = await DeviceHub.InvokeAsync<ReceiverBandwidth>(MeasurementHub.Methods.GetMaxBandwidth).ConfigureAwait(false);
        MinBandwidth = await DeviceHub.InvokeAsync<ReceiverBandwidth>(MeasurementHub.Methods.GetMinBandwidth).ConfigureAwait(false);
        fSAdc = await DeviceHub.InvokeAsync<double>(MeasurementHub.Methods.GetAdcFrequency).ConfigureAwait(false);
        MinMaxValues = await DeviceHub.InvokeAsync<Dictionary<MinMaxValue, double>>(MeasurementHub.Methods.GetMinMaxValues).ConfigureAwait(false);
        PowerLimits = await DeviceHub.InvokeAsync<Dictionary<double, PowerLimitsPoint>>(MeasurementHub.Methods.GetPowerLimits).ConfigureAwait(false);
        QueueSize = await DeviceHub.InvokeAsync<int>(MeasurementHub.Methods.GetMaxQueueSize).ConfigureAwait(false);
        isInitialized = await DeviceHub.InvokeAsync<bool>(MeasurementHub.Methods.GetIsInitialized).ConfigureAwait(false);
        rxBufferFactor = await DeviceHub.InvokeAsync<int>(MeasurementHub.Methods.GetRxBufferFactor).ConfigureAwait(false);
        forceDetectorMeasurement = await DeviceHub.InvokeAsync<bool>(MeasurementHub.Methods.GetForceDetectorMeasurement).ConfigureAwait(false);
        
        // Asks the device to report engine cancellations. These arrive as the EngineCanceled event
        // that runs engineCancelledAction.
        await DeviceHub.InvokeAsync(MeasurementHub.Methods.RegisterOnEngineCancelAsync).ConfigureAwait(false);

        engineStatusCallback?.Invoke(99.99994);

        // Sets up the task and result streams before the connection checker starts.
        await InitializeChannelsAsync().ConfigureAwait(false);

        engineStatusCallback?.Invoke(99.99995);

        await authenticationTask.ConfigureAwait(false);

        // The connection checker starts only after channels and authentication are done. Each
        // successful check restarts it. A fresh timer replaces one disposed by an earlier shutdown.
        serverConnectionCheckerTimer?.Dispose();
        serverConnectionCheckerTimer = new Timer(1000)
        {
            Enabled = false,
            AutoReset = false
        };
        // The timer task is discarded. Failures are handled inside CheckServerConnectionAsync.
        serverConnectionCheckerTimer.Elapsed += (_, _) => { CheckServerConnectionAsync(); };
        serverConnectionCheckerTimer.Interval = 1000;
        serverConnectionCheckerTimer.Start();

        return true;
    }

    /// <summary>
    /// Synchronous disposal stops the timer and removes hub handlers but does not stop or dispose
    /// DeviceHub.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        // DisposeAsyncCore disposes the hub and already runs Dispose(true). The following
        // Dispose(false) returns immediately.
        await DisposeAsyncCore().ConfigureAwait(false);

        Dispose(false);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Gets the host ip address of the middle layer running on remote device.
    /// </summary>
    /// <returns></returns>
    public async Task<string> GetHostIpAddress()
        => await this.InvokeIfConnectedAsync<string>(MeasurementHub.Methods.GetHostIpAddress)
            .ConfigureAwait(false);

    /// <summary>
    /// Reconfigures log settings of middle layer and server service running on device.
    /// </summary>
    /// <returns></returns>
    public async Task ReconfigureLogSettings(LogLevel level, int port, string ip)
    {
        // The boolean the device returns is discarded.
        await this.InvokeIfConnectedAsync<bool>(MeasurementHub.Methods.ReconfigureLogSettings, level, port, ip)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Gets zip archive of remote logging files.
    /// </summary>
    /// <returns></returns>
    public async Task<byte[]> GetRemoteLogFiles()
    {
        // The device first builds an archive and returns its name. A null name means nothing can
        // be downloaded.
        var zipName = await this.InvokeIfConnectedAsync<string>(MeasurementHub.Methods.GetLogFiles)
            .ConfigureAwait(false);

        if (zipName == null)
        {
            return null;
        }

        // The archive is fetched over plain HTTP from the measurement port, not through the hub.
        var deviceAddress =
            $"{Device.GetDeviceProtocolSchema()}://{Device.GetDeviceIpAddress()}:{MeasurementPort}";

        var client = new HttpClient();
        client.BaseAddress = new Uri(deviceAddress);

        try
        {
            // For example, with the name "logs.zip" the request goes to /logfiles/logs.zip on the
            // device address.
            var responseBytes = await client.GetByteArrayAsync("/logfiles/" + zipName).ConfigureAwait(false);
            
            return responseBytes;
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is turned into a null result. Other exceptions reach the
            // caller.
            Log.Write(() => "Error Get Remote-LogFiles: " + ex.Message, LogSource, LogLevel.Error);
        }

        return null;
    }

    #region Proxy calls

    /// <summary>
    /// Occurs when an auxiliary measurement is ready. This measurement includes the separated measurement results for 
    /// </summary>
    public event EventHandler<AuxiliaryMeasurementReadyEventArgs> AuxiliaryMeasurementReady;

    /// <summary>
    /// Performs an auxiliary measurement. If successful the <see cref="AuxiliaryMeasurementReady"/> event is raised.
    /// </summary>
    /// <param name="performGroundLoopCheck">
    /// if true, additional measurement results with the ground loop breaker are conducted and the results are composed 
    /// in the measurement result arguments independently for the positive frequency (transmitter), the negative one  (receiver)
    /// and the corresponding ground loop check.
    /// </param>
    /// <returns>Whether the measurement is OK or not</returns>
    public Task<bool> PerformAuxiliaryMeasurementAsync(bool performGroundLoopCheck)
        => this.InvokeIfConnectedAsync<bool>(MeasurementHub.Methods.PerformAuxiliaryMeasurementAsync,
            performGroundLoopCheck);

    /// <summary>
    /// Performs the internal calibration.
    /// </summary>
    public async Task PerformInternalCalibrationAsync(Action<double> status)
    {
        // The status handler is subscribed before the calibration call, so progress events sent
        // during the calibration reach the callback.
        var statusEvent = DeviceHub.On<double>(MeasurementHub.Events.InternalCalibrationStatus, status);

        await this
            .InvokeIfConnectedAsync(MeasurementHub.Methods.PerformInternalCalibrationAsync).ConfigureAwait(false);
        // After the calibration finishes, the date is read again so the property shows the new
        // calibration.
        InternalCalibrationDate = await this
            .InvokeIfConnectedAsync<DateTime>(MeasurementHub.Methods.GetInternalCalibrationDate).ConfigureAwait(false);
        statusEvent.Dispose();
    }

    /// <summary>
    /// Loads the internal calibration.
    /// </summary>
    public async Task<DateTime> LoadInternalCalibrationAsync()
    {
        // The device returns the date of the calibration it loaded, which also updates
        // InternalCalibrationDate.
        InternalCalibrationDate = await this
            .InvokeIfConnectedAsync<DateTime>(MeasurementHub.Methods.LoadInternalCalibrationAsync)
            .ConfigureAwait(false);
        return InternalCalibrationDate;
    }

    public async Task<(double MaxAfFrequency, double MinRfFrequency, ReceiverBandwidth MaxSwitchoverRangeBandwidth,
            double SwitchoverFrequency, double IntermediateFrequency)> GetSwitchoverValuesAsync(
                IReadOnlyDeviceConfiguration configuration = null)
    {
        // The device sends a five-item Tuple, which is unpacked here into a named value tuple in
        // the same order.
        var values = await this
            .InvokeIfConnectedAsync<Tuple<double, double, ReceiverBandwidth, double, double>>(
                MeasurementHub.Methods.GetSwitchoverValuesAsync, configuration)
            .ConfigureAwait(false);

        return (values.Item1, values.Item2, values.Item3, values.Item4, values.Item5);
    }

    /// <summary>
    /// Gets the sensor temperatures.
    /// </summary>
    public Task<Dictionary<SensorType, double>> GetSensorTemperaturesAsync()
        => this.InvokeIfConnectedAsync<Dictionary<SensorType, double>>(
            MeasurementHub.Methods.GetSensorTemperaturesAsync);

    /// <summary>
    /// Gets the reference phase calibration frequencies.
    /// </summary>
    /// <returns></returns>
    public Task<List<double>> GetCalibrationFrequenciesAsync()
        => this.InvokeIfConnectedAsync<List<double>>(MeasurementHub.Methods.GetCalibrationFrequenciesAsync);

    /// <summary>
    /// Fire-and-forget send. The local rxBufferFactor changes only when the device reports it back
    /// through "PropertyChanged".
    /// </summary>
    public Task UpdateRxBufferFactorAsync(int newRxBufferFactor)
        => this.SendIfConnectedAsync(MeasurementHub.Methods.UpdateRxBufferFactorAsync, newRxBufferFactor);

    public Task UpdateForceDetectorMeasurementAsync(bool force)
        => this.SendIfConnectedAsync(MeasurementHub.Methods.UpdateForceDetectorMeasurementAsync, force);

    public Task<double> GetIntermediateFrequencyAsync(IReadOnlyDeviceConfiguration deviceConfiguration)
        => this.InvokeIfConnectedAsync<double>(MeasurementHub.Methods.GetIntermediateFrequencyAsync,
            deviceConfiguration);

    public Task<double> GetSwitchoverFrequencyAsync(IReadOnlyDeviceConfiguration deviceConfiguration)
        => this.InvokeIfConnectedAsync<double>(MeasurementHub.Methods.GetSwitchoverFrequencyAsync,
            deviceConfiguration);

    /// <summary>
    /// The immutable list is copied into a List before it is sent to the hub.
    /// </summary>
    public Task PrecalculateCorrectionValuesAsync(Guid suiteId, int sequenceNumber,
        ImmutableList<double> measurementPoints, double switchoverFrequency, double shortDelayTime, double rLoad)
        => this.InvokeIfConnectedAsync(MeasurementHub.Methods.PrecalculateCorrectionValuesAsync, suiteId,
            sequenceNumber, measurementPoints.ToList(), switchoverFrequency, shortDelayTime, rLoad);

    public Task ResetInterpolationAsync(Guid suiteId)
        => this.InvokeIfConnectedAsync(MeasurementHub.Methods.ResetInterpolationAsync, suiteId);

    public async Task<double> GetMeasurementTimeAsync(IMeasurementSuite suite,
        ICollection<IReadOnlyDeviceConfiguration> measurementPointConfigurations)
    {
        // The device's estimates for each batch are added up.
        var duration = 0.0;

        // Split the conversion into batches so that the client is not flooded with too many requests.
        var batchSize = 500;

        // For example, with 1200 configurations the batches start at 0, 500 and 1000 and hold 500,
        // 500 and 200 items.
        for (var i = 0; i < measurementPointConfigurations.Count; i += batchSize)
        {
            // Items that are not ReadOnlyDeviceConfiguration are filtered out before Skip/Take.
            // The loop bound still uses the unfiltered Count.
            var batch = measurementPointConfigurations
                .OfType<ReadOnlyDeviceConfiguration>()
                .Skip(i)
                .Take(batchSize)
                .ToArray();

            duration += await this.InvokeIfConnectedAsync<double>(MeasurementHub.Methods.GetMeasurementTime,
                    batch, suite.Id,
                    suite.MeasurementMode)
                .ConfigureAwait(false);
        }


        return duration;
    }

    public Task InitializeMeasurementAsync(MeasurementMode mode)
        => this.InvokeIfConnectedAsync(MeasurementHub.Methods.InitializeMeasurementAsync, mode);

    /// <summary>
    /// Always returns true. Failures show up as exceptions from ProcessQueueAsync.
    /// </summary>
    public async Task<bool> EnqueueNewTaskAsync(IReadOnlyDeviceConfiguration configuration,
        IMeasurementSuite suite)
    {
        // Creating the task, linking it and updating lastTask happen under one lock, so concurrent
        // callers get a consistent chain of predecessors.
        using (await deviceLock.LockAsync().ConfigureAwait(false))
        {
            var newTask = new RemoteMeasurementTask
            {
                DeviceConfiguration = configuration,
                FrequencyConfiguration = new RemoteFrequencyConfiguration(configuration, SamplesProcessors, fSAdc),
                MeasurementSuiteId = suite.Id,
                MeasurementSuite = suite,
                SequenceNumber = suite.SequenceNumber,
                State = MeasurementTaskState.Initialized
            };
            // Relates the new task to the previously enqueued one. After a reset, that is the task
            // passed to ResetAsync, or none.
            newTask.PrepareRelation(lastTask);

            lastTask = newTask;
            tasksQueued.Enqueue(newTask);
            newTask.State = MeasurementTaskState.Queued;
        }

        // Called after the lock is released, because ProcessQueueAsync takes the same
        // non-reentrant lock.
        await ProcessQueueAsync().ConfigureAwait(false);

        return true;
    }

    public async Task ProcessQueueAsync()
    {
        // Moves tasks to the device until the number in flight reaches QueueSize. For example,
        // with QueueSize 3, 2 measuring and 5 queued, one task moves and 4 stay queued.
        using (await deviceLock.LockAsync().ConfigureAwait(false))
        {
            while (tasksMeasuring.Count < QueueSize && tasksQueued.TryDequeue(out var task))
            {
                // At this point the task has already been removed from tasksQueued. When the
                // exception is thrown, it is in neither queue.
                if (task.DeviceConfiguration is not ReadOnlyDeviceConfiguration remoteConfiguration)
                {
                    throw new InvalidOperationException(nameof(task.DeviceConfiguration));
                }

                // The task is added to tasksMeasuring before its configuration is written. A
                // result can then always find it at the head of the queue in sending order.
                task.State = MeasurementTaskState.Measuring;
                tasksMeasuring.Enqueue(task);
                // The configuration goes into the channel whose reader was streamed to the device
                // in InitializeChannelsAsync.
                await enqueueTaskChannel.Writer.WriteAsync(new RemoteMeasurementConfiguration
                {
                    MeasurementMode = task.MeasurementSuite.MeasurementMode,
                    MeasurementSuiteId = task.MeasurementSuiteId,
                    SequenceNumber = task.SequenceNumber,
                    DeviceConfiguration = remoteConfiguration
                }).ConfigureAwait(false);
            }
        }

        // Runs outside the lock and rates the queue from the number of tasks still waiting
        // locally.
        UpdateQueueState();
    }

    public async Task FlushAsync()
    {
        // Repeats until the local backlog is empty, or until the device reports it is no longer
        // active.
        while (QueueState != MeasurementQueueState.IsLow && IsActive)
        {
            // Stops early while a connection recovery is running, without sending the end marker.
            if (IsRecoveringBrokenConnection)
            {
                Log.Write(() => $"FlushAsync -> {nameof(IsRecoveringBrokenConnection)}", LogSource, LogLevel.Warning,
                    this);
                return;
            }

            await ThreadTools.WaitOneAsync().ConfigureAwait(false);

            // Sends more local tasks, then asks the device to work through its own queue. A failed
            // send ends the flush without the end marker.
            await ProcessQueueAsync().ConfigureAwait(false);
            var success = await this.SendIfConnectedAsync(MeasurementHub.Methods.ProcessQueueAsync)
                .ConfigureAwait(false);

            if (!success)
            {
                Log.Write(() => $"{nameof(FlushAsync)} -> {success}", LogSource, LogLevel.Warning, this);
                return;
            }
        }

        // The -1 sequence number marks the end of the flush in the outgoing stream. On an
        // unbounded channel, TryWrite fails only after the writer has been completed, for example
        // by ShutDownAsync.
        if (!enqueueTaskChannel.Writer.TryWrite(new RemoteMeasurementConfiguration
            {
                SequenceNumber = -1
            }))
        {
            Log.Write(() => $"{nameof(FlushAsync)} -> {nameof(enqueueTaskChannel.Writer.TryWrite)} {false}", LogSource,
                LogLevel.Warning, this);
        }
    }

    public Task MeasurementCompletedAsync(bool powerDown)
        => this.InvokeIfConnectedAsync(MeasurementHub.Methods.MeasurementCompletedAsync, powerDown);

    public Task<bool> CheckWatchdogAsync(bool throwOnTimeout = true)
        => this.InvokeIfConnectedAsync(MeasurementHub.Methods.CheckWatchdogAsync, throwOnTimeout);

    /// <summary>
    /// The given task becomes the predecessor of the next enqueued task. Null starts a new chain.
    /// </summary>
    public Task ResetAsync(MeasurementTask lastCompletedTask = null)
    {
        lastTask = lastCompletedTask;
        return this.InvokeIfConnectedAsync(MeasurementHub.Methods.ResetAsync);
    }

    public async Task ForceDeviceResetAsync(bool recoverBrokenConnection = false)
    {
        Log.Write(() => $"{nameof(RemoteMeasurementTaskHandler)}:{nameof(ForceDeviceResetAsync)}:{recoverBrokenConnection} @ {DeviceHub.State}", LogSource, LogLevel.Warning, this);
        // When asked, it first waits for the management probe. The reset is sent afterwards
        // whatever the probe's result.
        if (recoverBrokenConnection)
        {
            Log.Write(() => string.Format(LogResources.ForceDeviceReset_Recover, nameof(ForceDeviceResetAsync)), LogSource, LogLevel.Warning, this);
            await RecoverBrokenConnectionAsync(TimeOnly.FromDateTime(DateTime.UtcNow)).ConfigureAwait(false);
        }
        
        await this.InvokeIfConnectedAsync(MeasurementHub.Methods.ForceDeviceResetAsync).ConfigureAwait(false);
    }

    public async Task<bool> CancelEngineAsync()
    {
        Log.Write(() => $"Canceling Engine: {tasksQueued.Count} / {tasksMeasuring.Count} @ {DeviceHub.State}", LogSource, LogLevel.Debug, this);
        // The hub result is returned unchanged. Local queues are not touched here; ClearAsync
        // clears them.
        var result = await this.InvokeIfConnectedAsync(MeasurementHub.Methods.CancelEngineAsync).ConfigureAwait(false);
        Log.Write(() => $"{nameof(CancelEngineAsync)}: {result}", LogSource, LogLevel.Debug, this);
        return result;
    }

    /// <summary>
    /// Only one callback is kept. A later call replaces the earlier one.
    /// </summary>
    public Task OnEngineCancelAsync(Action engineCancelled)
    {
        engineCancelledAction = engineCancelled;

        return Task.CompletedTask;
    }

    public void ClearEngineCancel()
    {
        engineCancelledAction = null;
    }

    public async Task ClearAsync()
    {
        Log.Write(() => "ClearAsync...", LogSource, LogLevel.Debug, this);

        // Local tasks are canceled and dropped under the lock before the device is told to clear.
        // Results that arrive afterwards find tasksMeasuring empty.
        using (await deviceLock.LockAsync().ConfigureAwait(false))
        {
            foreach (var task in tasksQueued)
            {
                task.State = MeasurementTaskState.Canceled;
            }

            tasksQueued.Clear();

            foreach (var task in tasksMeasuring)
            {
                task.State = MeasurementTaskState.Canceled;
            }

            tasksMeasuring.Clear();

            // Set directly, because UpdateQueueState would also give IsLow with an empty queue but
            // is not called here.
            QueueState = MeasurementQueueState.IsLow;
        }

        await this.InvokeIfConnectedAsync(MeasurementHub.Methods.ClearAsync).ConfigureAwait(false);
    }

    public async Task ShutDownAsync()
    {
        Log.Write(() => nameof(RemoteMeasurementTaskHandler) + " => " + nameof(ShutDownAsync), LogSource, LogLevel.Information, this);
        
        // Stopping the timer first keeps a pending ping from starting a recovery during shutdown.
        isShuttingDown = true;

        serverConnectionCheckerTimer?.Stop();
        serverConnectionCheckerTimer?.Dispose();

        IsActive = false;
        // Readiness is lowered before any hub call, so listeners see the change even when the
        // method returns early below.
        IsHardwareReady = HardwareReady.NotInitializable;
        
        // With the connection already down, no device call is made and ShutDownCompleted is not
        // raised.
        if (DeviceHub.State == HubConnectionState.Disconnected)
        {
            return;
        }

        await ClearAsync().ConfigureAwait(false);

        // Completing the writer ends the outgoing task stream to the device.
        enqueueTaskChannel?.Writer.Complete();

        await this.SendIfConnectedAsync(MeasurementHub.Methods.ShutDownAsync).ConfigureAwait(false);

        // Stopping the connection also completes the incoming result stream, which ends the reader
        // loop.
        await DeviceHub.StopAsync().ConfigureAwait(false);

        ShutDownCompleted?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Private methods

    internal Task<bool> CheckServerConnectionAsync()
    {
        // Runs on the thread pool, so the timer's Elapsed handler does not block. The result is
        // true when the device answered in time.
        return Task.Run(async () =>
        {
            // Sent to the device as the ping payload and logged. The device answers with its own
            // time.
            var currentTime = TimeOnly.FromDateTime(DateTime.UtcNow);
            try
            {
                const int ms = 1000;
                Log.Write(() => $"{nameof(CheckServerConnectionAsync)} @ {currentTime:HH:mm:ss.fff}... [{ms}]", LogSource, LogLevel.Debug,
                    this);
                // Each ping gets a fresh one-second token source. If no answer arrives by then,
                // the registered callback below runs recovery.
                serverConnectionCheckerTokenSource = new CancellationTokenSource(ms);
                // The callback blocks on the recovery, which can take several seconds. The
                // cancelled hub call then throws, and the catch below stops the timer.
                serverConnectionCheckerTokenSource.Token.Register(() =>
                {
                    var result = RecoverBrokenConnectionAsync(currentTime).Result;
                    if (!result)
                    {
                        Log.Write(() => "CheckServerConnectionAsync-RecoverBrokenConnectionAsync: WAS NOT SUCCESSFUL.", LogSource, LogLevel.Error, this);
                    }

                    return;
                });
                var remoteTime = await DeviceHub.InvokeAsync<TimeOnly>(MeasurementHub.Methods.KeepServerConnectionAlive,
                        currentTime, serverConnectionCheckerTokenSource.Token)
                    .ConfigureAwait(false);

                // Disposing the source after a timely answer also stops its pending timeout, so no
                // recovery runs.
                serverConnectionCheckerTokenSource.Dispose();
                
                Log.Write(() => $"{nameof(CheckServerConnectionAsync)}: {remoteTime:HH:mm:ss.fff}", LogSource, LogLevel.Debug, this);
                
                // Re-arms the one-shot timer, so the next ping starts one second after this one
                // completed.
                serverConnectionCheckerTimer.Interval = 1000;
                serverConnectionCheckerTimer.Start();
                return true;
            }
            catch (Exception exp)
            {
                Log.Write(() => "CheckServerConnectionAsync::" + exp.Message, LogSource, LogLevel.Warning, this, exp);
                // After a failed ping, the timer stays stopped until InitializeAsync creates a new
                // one.
                serverConnectionCheckerTimer.Stop();
                return false;
            }
        });
    }

    internal async Task<bool> RecoverBrokenConnectionAsync(TimeOnly errorTime)
    {
        // Readiness drops to NotInitialized for the whole probe. It ends at Initialized on success
        // and NotInitializable on failure.
        IsHardwareReady = HardwareReady.NotInitialized;

        // The probe goes to the management port, not to the measurement hub's port.
        var deviceAddress =
            $"{Device.GetDeviceProtocolSchema()}://{Device.GetDeviceIpAddress()}:{ManagementPort}";

        // The first probe runs on the thread pool.
        var success = await Task.Run(() => RecoverBrokenConnectionInternalAsync()).ConfigureAwait(false);

        if (success)
        {
            IsHardwareReady = HardwareReady.Initialized;
            Log.Write(() => string.Format(LogResources.RecoverBrokenConnectionSuccess, nameof(RecoverBrokenConnectionAsync), deviceAddress), 
                LogSource,LogLevel.Information, this);
        }
        else
        {
            IsHardwareReady = HardwareReady.NotInitializable;
            Log.Write(() => string.Format(LogResources.RecoverBrokenConnectionFailed, nameof(RecoverBrokenConnectionAsync), deviceAddress),
                LogSource, LogLevel.Error, this);
        }

        return success;

        async Task<bool> RecoverBrokenConnectionInternalAsync(int retries = 0)
        {
            try
            {
                // Uses the hub's server timeout as the timeout for this probe.
                var contactDevice =
                    await DeviceInfo.GetFromDeviceAsync(deviceAddress, Device.SerialNumber,
                        DeviceHub.ServerTimeout).ConfigureAwait(false);
                if (contactDevice != null)
                {
                    Log.Write(() => string.Format(LogResources.RecoverBrokenConnectionOK, nameof(RecoverBrokenConnectionAsync), nameof(DeviceInfo), retries), 
                        LogSource, LogLevel.Information, this);
                    return true;
                }

                // A null answer is retried after a growing delay: 1 s, 2 s, ... 6 s for retries 0
                // to 5. With no answer at all, about 21 s pass before false is returned.
                var delayTime = 1000 * (retries + 1);

                Log.Write(() => string.Format(LogResources.RecoverBrokenConnectionFailed_Waiting, nameof(RecoverBrokenConnectionAsync), nameof(DeviceInfo), retries, delayTime), 
                    LogSource, LogLevel.Warning, this);
                await Task.Delay(delayTime).ConfigureAwait(false);
                // Retries continue while retries is below 5, which allows up to six probes in all.
                var maxRetries = retries < 5;
                return maxRetries && await RecoverBrokenConnectionInternalAsync(retries + 1).ConfigureAwait(false);
            }
            catch (Exception exp)
            {
                // An exception is retried at once, without the delay, under the same limit of six
                // probes.
                Log.Write(() => $"{nameof(RecoverBrokenConnectionAsync)}: {exp.Message} [{DeviceHub.State}]", LogSource, LogLevel.Error, this, exp);

                var maxRetries = retries < 5;
                if (maxRetries)
                {
                    return await RecoverBrokenConnectionInternalAsync(retries + 1).ConfigureAwait(false);
                }

                Log.Write(() => string.Format(LogResources.ServerConnectionRecoverBrokenConnectionRetriesReached, nameof(RecoverBrokenConnectionAsync), "CheckDeviceReachableAsync", deviceAddress, 5), 
                    LogSource, LogLevel.Critical, this);

                return false;
            }
        }
    }

    /// <summary>
    /// Builds the same frequency configuration as EnqueueNewTaskAsync does for new tasks, using the
    /// ADC rate read during initialization.
    /// </summary>
    internal FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration deviceConfiguration)
        => new RemoteFrequencyConfiguration(deviceConfiguration, SamplesProcessors, fSAdc);

    // Protected implementation of Dispose pattern.
    protected virtual void Dispose(bool disposing)
    {
        // A false argument does nothing. DisposeAsync relies on this, since DisposeAsyncCore has
        // already run Dispose(true).
        if (!disposing)
        {
            return;
        }

        serverConnectionCheckerTimer?.Stop();
        serverConnectionCheckerTimer?.Dispose();
        // Nulled after disposal, so a second Dispose does not dispose it again.
        serverConnectionCheckerTokenSource?.Dispose();
        serverConnectionCheckerTokenSource = null;

        // Removes every hub handler registered in InitializeDeviceHub. The list is cleared, so
        // repeated disposal is harmless.
        disposables.ForEach(d => d.Dispose());
        disposables.Clear();
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        // Only this asynchronous path disposes the hub connection.
        if (DeviceHub != null)
        {
            await DeviceHub.DisposeAsync().ConfigureAwait(false);
        }

        Dispose(true);
    }

    private void InitializeDeviceHub()
    {
        // The three exception events use the same conversion but go to different error handlers:
        // general, mid-layer and engine.
        disposables.Add(DeviceHub.On<string, string, string>(MeasurementHub.Events.UnhandledException, (type, message, stackTrace) =>
        {
            Exception exp;
            // The device sends only the type name, message and stack trace.
            // MissingSamplesException is rebuilt as its own type so handlers can tell it apart.
            // Every other type becomes an AggregateException whose message carries the original
            // type name and text.
            if (type.Equals(typeof(MissingSamplesException).FullName))
            {
                exp = new MissingSamplesException(message + Environment.NewLine + stackTrace);
            }
            else
            {
                exp = new AggregateException($"{type}: {message}{Environment.NewLine}{stackTrace}");
            }

            Log.Write(() => MeasurementHub.Events.UnhandledException + ": " + message, LogSource, LogLevel.Error, this, exp);
            ErrorHandler.OnException(this, ExceptionDispatchInfo.Capture(exp));
        }));

        disposables.Add(DeviceHub.On<string, string, string>(MeasurementHub.Events.MidLayerException, (type, message, stackTrace) =>
        {
            Exception exp;
            if (type.Equals(typeof(MissingSamplesException).FullName))
            {
                exp = new MissingSamplesException(message + Environment.NewLine + stackTrace);
            }
            else
            {
                exp = new AggregateException($"{type}: {message}{Environment.NewLine}{stackTrace}");
            }

            Log.Write(() => MeasurementHub.Events.MidLayerException + ": " + message, LogSource, LogLevel.Error, this, exp);
            VnaErrorHandler.OnMidLayerException(this, ExceptionDispatchInfo.Capture(exp));
        }));

        disposables.Add(DeviceHub.On<string, string, string>(MeasurementHub.Events.EngineException, (type, message, stackTrace) =>
        {
            Exception exp;
            if (type.Equals(typeof(MissingSamplesException).FullName))
            {
                exp = new MissingSamplesException(message + Environment.NewLine + stackTrace);
            }
            else
            {
                exp = new AggregateException($"{type}: {message}{Environment.NewLine}{stackTrace}");
            }

            Log.Write(() => MeasurementHub.Events.EngineException + ": " + message, LogSource, LogLevel.Error, this, exp);
            VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(exp));
        }));

        // Mirrors the device's measuring state. FlushAsync stops waiting when this turns false.
        disposables.Add(DeviceHub.On<bool>(MeasurementHub.Events.IsActiveChanged, isActive => IsActive = isActive));

        disposables.Add(DeviceHub.On<bool>(MeasurementHub.Events.IsSourceOnChanged, isSourceOn =>
        {
            IsSourceOn = isSourceOn;
            IsSourceOnChanged?.Invoke(this, new EventArgs<bool>(isSourceOn));
        }));

        // Maps the device's boolean to two of the readiness levels. The setter raises
        // IsHardwareReadyChanged on a change, and the next line raises it again.
        disposables.Add(DeviceHub.On<bool>(MeasurementHub.Events.IsHardwareReadyChanged, hardwareIsReady =>
        {
            IsHardwareReady = hardwareIsReady ? HardwareReady.Initialized : HardwareReady.NotInitializable;
            IsHardwareReadyChanged?.Invoke(this, EventArgs.Empty);
        }));

        disposables.Add(DeviceHub.On<AuxiliaryMeasurementReadyEventArgs>(MeasurementHub.Events.AuxiliaryMeasurementReady,
            args =>
            {
                AuxiliaryMeasurementReady?.Invoke(this, args);
            }));

        disposables.Add(
            DeviceHub.On<CorruptSampleBlockEventArgs>(MeasurementHub.Events.CorruptSampleBlock, args =>
            {
                CorruptSampleBlock?.Invoke(this, args);
            }));

        // Matches the report against the oldest task in flight by frequency only. A report for any
        // other task is dropped.
        disposables.Add(
            DeviceHub.On<RemoteMeasurementResult>(MeasurementHub.Events.PhaseShiftErrorDetected, remoteTask =>
            {
                // TryPeek leaves the task in the queue, so the normal result for it can still
                // arrive.
                if (!tasksMeasuring.TryPeek(out var task) || !task.Frequency.Equals(remoteTask.Frequency))
                {
                    return;
                }

                PhaseShiftErrorDetected?.Invoke(this, new EventArgs<MeasurementTask>(task));
            }));
        disposables.Add(DeviceHub.On("CalibrationFinished", () =>
        {
            CalibrationFinished?.Invoke(this, EventArgs.Empty);
        }));

        // The device reports changes as name/value strings. Only three names are recognized.
        // bool.Parse and int.Parse throw on any other text, for example "yes".
        disposables.Add(DeviceHub.On<string, string>("PropertyChanged", (propertyName, value) =>
        {
            switch (propertyName)
            {
                case nameof(IsInitialized):
                    isInitialized = bool.Parse(value);
                    break;
                case nameof(RxBufferFactor):
                    rxBufferFactor = int.Parse(value);
                    break;
                case nameof(ForceDetectorMeasurement):
                    forceDetectorMeasurement = bool.Parse(value);
                    break;
            }
        }));

        disposables.Add(DeviceHub.On(MeasurementHub.Events.EngineCanceled, () => { engineCancelledAction?.Invoke(); }));

        // Answers the device's keep-alive by echoing its time. Before initialization it returns
        // default(DateTime) instead.
        disposables.Add(DeviceHub.On<DateTime, DateTime>(MeasurementHub.Events.KeepClientConnectionAlive, time =>
        {
            if (!isInitialized)
            {
                return default;
            }

            Log.Write(() => $"{MeasurementHub.Events.KeepClientConnectionAlive} @ {time:HH:mm:ss.fff}...", LogSource,
                LogLevel.Debug, this);

            return time;
        }));

        disposables.Add(DeviceHub.On(MeasurementHub.Events.ErrorDuringInternalCalibration,
            () => { ErrorDuringInternalCalibration?.Invoke(this, EventArgs.Empty); }));

        // Created here but left stopped. InitializeAsync replaces it with a new timer and starts
        // it.
        serverConnectionCheckerTimer = new Timer(1000)
        {
            Enabled = false,
            AutoReset = false
        };
        serverConnectionCheckerTimer.Elapsed += (_, _) => { CheckServerConnectionAsync(); };

        Log.Write(() => $"{nameof(InitializeDeviceHub)} -> {nameof(serverConnectionCheckerTimer)} OK!!", LogSource, LogLevel.Information, this);
    }

    /// <summary>
    /// Rates only the local backlog. For example, with QueueSize 4, 7 or more waiting tasks give
    /// IsHigh, 1 to 6 give IsMedium, and none gives IsLow.
    /// </summary>
    private void UpdateQueueState()
        => QueueState = tasksQueued.Count >= QueueSize * 2 - 1
            ? MeasurementQueueState.IsHigh
            : tasksQueued.IsEmpty
                ? MeasurementQueueState.IsLow
                : MeasurementQueueState.IsMedium;

    private async Task InitializeChannelsAsync()
    {
        // Completing the previous writer ends any earlier task stream before a new one is created,
        // for example after a re-initialization.
        enqueueTaskChannel?.Writer.Complete();
        enqueueTaskChannel = System.Threading.Channels.Channel.CreateUnbounded<RemoteMeasurementConfiguration>();
        Log.Write(() => $"{nameof(InitializeChannelsAsync)}", LogSource, LogLevel.Debug, this);

        // Sending the channel reader streams every item written to the channel to the device as a
        // client-to-server stream.
        await DeviceHub.SendAsync(MeasurementHub.Methods.EnqueueNewTasksChannel, enqueueTaskChannel.Reader)
            .ConfigureAwait(false);

        // Opens the result stream. Each item answers one configuration sent earlier.
        var channel = await DeviceHub
            .StreamAsChannelAsync<RemoteMeasurementResult>(MeasurementHub.Methods.TaskDoneChannel)
            .ConfigureAwait(false);


        // The reader loop is started and not awaited, so initialization continues. It ends when
        // the result stream completes, for example when the connection stops.
        Task.Factory.StartNew(async () =>
        {
            RemoteMeasurementResult remoteTaskTemp = null;
            while (await channel.WaitToReadAsync().ConfigureAwait(false))
            {
                try
                {
                    remoteTaskTemp = await channel.ReadAsync().ConfigureAwait(false);
                    // Results with a negative sequence number are skipped before anything is
                    // dequeued, so they never consume an entry of tasksMeasuring.
                    if(remoteTaskTemp.SequenceNumber < 0)
                    {
                        continue;
                    }

                    // Each non-negative result removes exactly one task, the oldest in flight,
                    // whether or not it matches.
                    if (tasksMeasuring.TryDequeue(out var inputTask))
                    {
                        // A result is accepted only when both frequency and sequence number match
                        // and the number is not int.MaxValue. A sequence match with a different
                        // frequency, or an int.MaxValue result, drops the dequeued task silently
                        // without marking it Done.
                        if (inputTask.Frequency.Equals(remoteTaskTemp.Frequency) &&
                            inputTask.SequenceNumber == remoteTaskTemp.SequenceNumber &&
                            remoteTaskTemp.SequenceNumber != int.MaxValue)
                        {
                            // The device measures; corrections and processing of the suite run here.
                            inputTask.MeasuredResult = remoteTaskTemp.Result;
                            inputTask.InputLevel = remoteTaskTemp.InputLevel;
                            inputTask.ReceivedSamplesCount = remoteTaskTemp.ReceivedSamplesCount;
                            inputTask.ReceivedSettlingSamplesCount = remoteTaskTemp.ReceivedSettlingSamplesCount;
                            Pipeline.ProcessTaskPreProcessing(inputTask, _ => false);
                            inputTask.State = MeasurementTaskState.Done;
                            TaskDone?.Invoke(this, new EventArgs<MeasurementTask>(inputTask));
                        }
                        else if (inputTask.SequenceNumber != remoteTaskTemp.SequenceNumber &&
                                 remoteTaskTemp.SequenceNumber != int.MaxValue)
                        {
                            // A sequence mismatch means local and device order have diverged. The
                            // device is reset, the cancel callback cleared, and the error
                            // reported, while the loop keeps reading.
                            var exception =
                                new MissingSamplesException(
                                    $"Dequeued task doesn't match last expected task!{Environment.NewLine}{nameof(inputTask.Frequency)}:\t{inputTask.Frequency:f3} or {remoteTaskTemp.Frequency:f3}" +
                                    $"{Environment.NewLine}{nameof(inputTask.SequenceNumber)}:\t{inputTask.SequenceNumber} or {remoteTaskTemp.SequenceNumber}," +
                                    $"{Environment.NewLine}Already Measuring:\t{tasksMeasuring.Count}, Already Queued:\t{tasksQueued.Count}");
                            Log.Write(() => $"{nameof(TaskDone)}: {exception.Message}", LogSource, LogLevel.Error, this, exception);
                            await this.InvokeIfConnectedAsync(MeasurementHub.Methods.ResetAsync);
                            ClearEngineCancel();
                            ErrorHandler.OnException(this, ExceptionDispatchInfo.Capture(exception));
                        }
                    }
                    else
                    {
                        // A result with no task in flight, for example after ClearAsync, is
                        // handled like a mismatch.
                        var exception = new MissingSamplesException("Dequeued a task but queue is empty!");
                        Log.Write(() => $"TaskDoneChannel: {exception.Message}", LogSource, LogLevel.Critical, this,
                            exception);
                        await this.InvokeIfConnectedAsync(MeasurementHub.Methods.ResetAsync);
                        ClearEngineCancel();
                        ErrorHandler.OnException(this, ExceptionDispatchInfo.Capture(exception));
                    }

                    // Runs after every handled result, so QueueState follows the local backlog as
                    // tasks are consumed.
                    UpdateQueueState();
                }
                catch (ObjectDisposedException ex)
                {
                    // ObjectDisposedException is reported as a MissingSamplesException and
                    // recovered from the same way as the other errors.
                    Log.Write(() => $"TaskDoneChannel {channel.Completion}...", LogSource, LogLevel.Information, this);
                    Log.Write(() => $"TaskDoneChannel: {remoteTaskTemp.Frequency}/{remoteTaskTemp.SequenceNumber}", LogSource, LogLevel.Information, this);
                    var exception = new MissingSamplesException(ex.Message ?? "");
                    Log.Write(() => "TaskDoneChannel: " + exception.Message, LogSource, LogLevel.Critical, this,
                        exception);
                    await this.InvokeIfConnectedAsync(MeasurementHub.Methods.ResetAsync);
                    ClearEngineCancel();
                    ErrorHandler.OnException(this, ExceptionDispatchInfo.Capture(exception));
                }
                catch (Exception exception)
                {
                    // Any other failure also resets the device and reports the error, but the loop
                    // goes on with the next result.
                    Log.Write(() => "TaskDoneChannel: " + exception.Message, LogSource, LogLevel.Error, this, exception);
                    await this.InvokeIfConnectedAsync(MeasurementHub.Methods.ResetAsync);
                    ClearEngineCancel();
                    ErrorHandler.OnException(this, ExceptionDispatchInfo.Capture(exception));
                }
            }
        }, TaskCreationOptions.LongRunning);
    }

    #endregion
}
