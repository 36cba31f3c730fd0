/*
 * A SignalR hub through which one remote client at a time takes control of a connected VNA device
 * and runs measurements on it. Initialize finds the device, opens it to get a measurement task
 * handler, and stores the caller's connection id, user label and client proxy in the injected
 * MeasurementHubConfiguration. It also wires the handler's events to client callbacks. Most later
 * calls pass through Execute/ExecuteAsync, which reject any connection other than the stored one
 * and re-run Initialize when no handler exists yet. Measurement configurations stream in through
 * EnqueueNewTasksChannel, and finished results stream back through the channel that
 * TaskDoneChannel creates. SignalR creates a hub instance for each invocation, so state that must
 * outlast a call lives in the configuration object or in static members.
 */
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseMidLayer.Calibration.Serialization;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using BodeDevice = SolbeLor.EmbeddedDevice.Interfaces.IEmbeddedDevice;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;
using SolbeLor.VectorNetworkAnalysis.Communication.Measurement;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.FRAnalyzer.MidLayer;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using System.Collections.Immutable;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using static SolbeLor.Embedded.Helper.Configuration.SettingsContainer;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Hubs;

/// <summary>
/// Ownership is decided by comparing Context.ConnectionId with configuration.MeasurementClientId.
/// Handler-backed methods throw for every other connection, while a few methods (Reconnect,
/// ShutDownAsync, RegisterOnEngineCancelAsync, GetIsActive, GetIsInitialized, GetLogFiles) do not
/// check it.
/// </summary>
public class MeasurementHub
    : Hub
{
    // ReSharper disable once InconsistentNaming
    private static readonly string LogSource = "RemoteDeviceManagement";

    /// <summary>
    /// GetLogFiles raises this process-wide event to request a log backup, then waits for a
    /// separate backup-done event that carries no data, so the result has to be found on disk.
    /// </summary>
    private static readonly GlobalSystemEvent TriggerLogFilesBackupEvent =
        new(CommonBodeDefinitions.LogFilesBackupTriggerEventId);

    /// <summary>
    /// Maps the random GUID key returned by GetLogFiles to the full path of the newest backup zip.
    /// It is static so the entry outlives the hub instance that created it. A value can be null
    /// when the backup folder held no zip.
    /// </summary>
    public static Dictionary<string, string> LogFileCache { get; } = new();

    /// <summary>
    /// A 0/1 flag swapped with Interlocked.Exchange, so the VnaErrorHandler subscriptions are added
    /// once per process rather than once per Initialize call. Without it, every new session would
    /// stack another pair of handlers and each exception would be sent several times.
    /// </summary>
    private static int errorHandlersRegistered;

    private readonly MeasurementHubConfiguration configuration;
    /// <summary>
    /// Used only by AuthenticateDevice to sign client challenges.
    /// </summary>
    private readonly IBodeTpm bodeTpm;

    public MeasurementHub(MeasurementHubConfiguration configuration, IBodeTpm bodeTpm)
    {
        this.configuration = configuration;
        this.bodeTpm = bodeTpm;
    }

    /// <summary>
    /// Only logs the connection. Connecting alone does not claim the device; that takes Initialize
    /// or Reconnect.
    /// </summary>
    public override Task OnConnectedAsync()
    {
        Log.Write(() => $"{nameof(OnConnectedAsync)}: {Context.GetHttpContext()?.Connection.RemoteIpAddress} @ {Context.ConnectionId} [{configuration.MeasurementClientId}]",
            source: LogSource, level: LogLevel.Info, sender: this);

        return base.OnConnectedAsync();
    }

    /// <summary>
    /// Releases the device only when the connection that owns the session drops.
    /// </summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // Disconnects from connections that merely listen or query must not tear down another
        // client's session.
        if (configuration.MeasurementClientId != Context.ConnectionId)
        {
            return;
        }

        var ipAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress;

        // Logged at Warning when a measurement session is open and at Debug otherwise, because
        // losing the owner of an open session is the notable case.
        Log.Write(
            () => $"{nameof(OnDisconnectedAsync)}: {ipAddress} @ {Context.ConnectionId} [{configuration.MeasurementClientId}] | {exception?.Message}",
            source: LogSource,
            level: configuration.MeasurementTaskHandler != null &&
                   Context.ConnectionId == configuration.MeasurementClientId
                ? LogLevel.Warning
                : LogLevel.Debug,
            sender: this,
            exception: exception
        );

        // With no open session there is nothing to shut down; clearing the id lets another client
        // call Initialize.
        if (configuration.MeasurementTaskHandler == null)
        {
            configuration.MeasurementClientId = null;

            return;
        }

        // After this await the state is checked again, because a Reconnect from a new connection
        // may have replaced MeasurementClientId in the meantime. In that case the session has
        // moved and must stay open.
        await Context.WaitForClientAsync().ConfigureAwait(false);

        if (configuration.MeasurementClientId != Context.ConnectionId ||
            configuration.MeasurementTaskHandler == null)
        {
            return;
        }

        Log.Write(
            () => $"{nameof(OnDisconnectedAsync)}: {ipAddress} @ {Context.ConnectionId} | {exception?.Message}",
            source: LogSource,
            level: LogLevel.Fatal,
            sender: this,
            exception: exception
        );

        // The client id is cleared before shutting down, so calls still arriving from this
        // connection fail the ownership check instead of reaching a closing handler.
        configuration.MeasurementClientId = null;
            
        await ShutDownAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when a session is already open, when no IVnaDevice is registered under the
    /// configured serial number, or when the device reports it is in use. Returns true once the
    /// handler is open. Any exception is logged at Fatal and rethrown to the calling client.
    /// </summary>
    public bool Initialize(string user, LogSettingsData? data = null)
    {
        try
        {
            // Log settings are applied first, so they take effect even when initialization is
            // later refused. The UDP port is passed only when UDP logging is enabled; otherwise
            // null is passed.
            if (data != null)
            {
                Logging.UpdateAttachedLogger(
                    data.LogLevel, CommonBodeDefinitions.RemoteMeasurementLogFileName,
                    data.UdpLogEnabled ? data.UdpLogPort : default(int?),
                    data.UdpLogIp
                );
            }

            if (Interlocked.Exchange(ref errorHandlersRegistered, 1) == 0)
            {
                // These lambdas capture the first hub instance and read
                // configuration.CurrentClient only when an exception occurs, so they reach
                // whichever client is current at that moment. The send is not awaited.
                VnaErrorHandler.EngineException += (_, exp) =>
                {
                    Log.Write(
                        () => $"EngineException: {exp.Value.Message}",
                        source: LogSource,
                        level: LogLevel.Fatal,
                        sender: this,
                        exception: exp.Value
                    );

                    configuration.CurrentClient?.SendSafeAsync(Events.EngineException,
                        exp.Value.GetType().FullName!,
                        exp.Value.Message,
                        exp.Value.StackTrace!);
                };

                VnaErrorHandler.MidLayerException += (_, exp) =>
                {
                    Log.Write(
                        () => $"MidLayerException: {exp.Value.Message}",
                        source: LogSource,
                        level: LogLevel.Fatal,
                        sender: this,
                        exception: exp.Value
                    );

                    configuration.CurrentClient?.SendSafeAsync(Events.MidLayerException,
                        exp.Value.GetType().FullName!,
                        exp.Value.Message,
                        exp.Value.StackTrace!);
                };
            }

            // Unlike the VnaErrorHandler subscriptions, this is a plain assignment, so each
            // Initialize call replaces the previous handler instead of adding one.
            ErrorHandler.UnhandledExceptionsHandler = (exp, _) =>
            {
                Log.Write(
                    () => $"UnhandledExceptionsHandler: {exp.SourceException.Message}",
                    source: LogSource,
                    level: LogLevel.Fatal,
                    sender: this,
                    exception: exp.SourceException
                );

                configuration.CurrentClient?.SendSafeAsync(Events.UnhandledException,
                    exp.SourceException.GetType().FullName!,
                    exp.SourceException.Message,
                    exp.SourceException.StackTrace!);
            };
                
            // Only one session may exist at a time; a second Initialize, even from the same
            // connection, is refused.
            if (configuration.MeasurementTaskHandler != null)
            {
                Log.Write(() => $"{nameof(MeasurementTaskHandler)} = {bool.TrueString}", source: LogSource, level: LogLevel.Fatal);

                return false;
            }

            // The device must already be present in ManagementHub.ConnectedDevices under
            // configuration.SerialNumber and must implement IVnaDevice; otherwise initialization
            // fails.
            if (!ManagementHub.ConnectedDevices.TryGetValue(configuration.SerialNumber, out var foundDevice) ||
                foundDevice is not IVnaDevice vnaDevice)
            {
                Log.Write(() => $"{nameof(ManagementHub.ConnectedDevices)}[{configuration.SerialNumber}] = {bool.FalseString}", source: LogSource, level: LogLevel.Fatal);

                return false;
            }

            if (vnaDevice.IsInUse)
            {
                Log.Write(() => $"{nameof(vnaDevice.IsInUse)} = {vnaDevice.IsInUse}", source: LogSource, level: LogLevel.Fatal);

                return false;
            }

            var remoteIpAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress;

            Log.Write(() => $"{nameof(Initialize)}: {remoteIpAddress} @ {Context.ConnectionId}", source: LogSource, level: LogLevel.Debug, sender: this);

            if (!user.Contains('['))
            {
                user = $"{user} [{( remoteIpAddress?.IsIPv4MappedToIPv6 == true ? remoteIpAddress.MapToIPv4() : remoteIpAddress )}]";
            }

            // The id, user and client proxy are stored before vnaDevice.Open. The status callbacks
            // passed to Open send through configuration.CurrentClient, so they need a target if
            // Open reports status during the call.
            configuration.MeasurementClientId = Context.ConnectionId;
            configuration.CurrentUser = user;
            configuration.CurrentClient = Clients.Caller;

            // Started without awaiting; it runs alongside the rest of initialization.
            configuration.ClientConnectionCheckerAsync();

            configuration.MeasurementTaskHandler = vnaDevice.Open(
                user,
                s => configuration.CurrentClient.SendSafeAsync(Events.EngineStatus, s),
                s => configuration.CurrentClient.SendSafeAsync(Events.InternalCalibrationStatus, s),
                false, false,
                new RemoteProcessingTaskPipeline()
            );

            // A new GlobalSystemEvent is created for each session. When the settings-saved event
            // fires, the settings are deserialized again and the LED data is pushed to the device.
            configuration.ConfigurationChangedEvent = new GlobalSystemEvent<ConfigurationBlocks>(CommonBodeDefinitions.WebInterfaceSaveSettingsEventId);

            configuration.ConfigurationChangedEvent.Raised += (_, blocks) =>
            {
                Log.Write(
                    () => $"{CommonBodeDefinitions.WebInterfaceSaveSettingsEventId} @ {nameof(ManagementHub)}: {blocks}"
                );

                var settings = SettingsContainer.Deserialize();

                // Only devices that also implement the embedded device interface have LEDs to
                // update; other VNA devices ignore the event.
                if (vnaDevice is not BodeDevice bodeDevice)
                {
                    return;
                }

                settings.LedConfiguration.UpdateLedData(bodeDevice.InitValues.LedData);
                bodeDevice.UpdateLed();
            };

            // The cancel notice goes to the "OnEngineCancelAsync" group, which
            // RegisterOnEngineCancelAsync fills, so listeners other than the owner hear it too.
            // The callback captures this hub instance, whose Clients may be disposed by the time
            // it runs; that case is logged at Info and ignored.
            configuration.MeasurementTaskHandler.OnEngineCancelAsync(() =>
            {
                try
                {
                    Clients.Group("OnEngineCancelAsync").SendSafeAsync(Events.EngineCanceled);
                }
                catch (ObjectDisposedException exp)
                {
                    Log.Write(() => exp.Message, source: LogSource, level: LogLevel.Info, sender: this, exception: exp);
                }
            });

            // The events below exist only on the concrete MeasurementTaskHandler. Any other
            // handler implementation still counts as a successful initialization, just without
            // these notifications.
            if (configuration.MeasurementTaskHandler is not MeasurementTaskHandler handler)
            {
                return true;
            }

            // A hardware-ready change also pushes IsActive, since the client reads both states
            // from these two messages. Readiness is sent as a bool that is true only for
            // HardwareReady.Ready.
            handler.IsHardwareReadyChanged += (_, _) =>
            {
                configuration.CurrentClient.SendSafeAsync(Events.IsActiveChanged,
                    handler.IsActive);

                configuration.CurrentClient.SendSafeAsync(Events.IsHardwareReadyChanged,
                    handler.IsHardwareReady == HardwareReady.Ready);
            };

            handler.IsSourceOnChanged += (_, _) =>
            {
                configuration.CurrentClient.SendSafeAsync(Events.IsSourceOnChanged,
                    handler.IsSourceOn);
            };

            handler.AuxiliaryMeasurementReady += (_, args) =>
            {
                configuration.CurrentClient.SendSafeAsync(Events.AuxiliaryMeasurementReady,
                    args);
            };

            // Results are written only when the client has already opened TaskDoneChannel; until
            // then they are dropped. The channel is unbounded, so WriteAsync does not wait on a
            // slow reader and is not awaited.
            handler.TaskDone += (_, args) =>
            {
                configuration.TaskDoneChannel?.Writer.WriteAsync(new RemoteMeasurementResult(args.Value));
            };

            handler.CorruptSampleBlock += (_, args) =>
            {
                configuration.CurrentClient.SendSafeAsync(Events.CorruptSampleBlock, args);
            };

            handler.PhaseShiftErrorDetected += (_, args) =>
            {
                configuration.CurrentClient.SendSafeAsync(Events.PhaseShiftErrorDetected,
                    new RemoteMeasurementResult(args.Value));
            };

            handler.CalibrationFinished += (_, _) =>
            {
                // These sends use literal client method names rather than members of Events.
                configuration.CurrentClient.SendSafeAsync("CalibrationFinished");
            };

            handler.PropertyChanged += (_, args) =>
            {
                // Only these three property names are forwarded, each turned into a string. Any
                // other property maps to null and is skipped.
                var value = args.PropertyName switch
                {
                    nameof(handler.IsInitialized) => handler.IsInitialized.ToString(),
                    nameof(handler.RxBufferFactor) => handler.RxBufferFactor.ToString(),
                    nameof(handler.ForceDetectorMeasurement) => handler.ForceDetectorMeasurement.ToString(),
                    _ => null,
                };

                if (value == null)
                {
                    return;
                }

                // Task.Run unwraps the send task, so a failed send faults the outer task. The
                // continuation then logs that fault at Warning instead of leaving it unobserved.
                Task.Run(() => configuration.CurrentClient.SendSafeAsync(
                    "PropertyChanged",
                    args.PropertyName!,
                    value
                )).ContinueWith(t =>
                {
                    if (t.Exception == null)
                    {
                        return;
                    }
                    
                    Log.Write(() => t.Exception.Message, source: LogSource, level: LogLevel.Warning, sender: this, exception: t.Exception);
                });
            };

            handler.ErrorDuringInternalCalibration += (_, _) =>
            {
                configuration.CurrentClient.SendSafeAsync("ErrorDuringInternalCalibration");
            };

            return true;
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, source: LogSource, level: LogLevel.Fatal, sender: this, exception: exp);

            throw;
        }
    }

    /// <summary>
    /// Moves an open session to the calling connection without reopening the device, for example
    /// after a network drop gave the client a new connection id. Returns whether a handler exists,
    /// so the client knows if it must call Initialize instead.
    /// </summary>
    public bool Reconnect()
    {
        Log.Write(() => $"{nameof(Reconnect)}: {Context.GetHttpContext()?.Connection.RemoteIpAddress} @ {Context.ConnectionId}",
            source: LogSource, level: LogLevel.Debug, sender: this);

        configuration.MeasurementClientId = Context.ConnectionId;
        configuration.CurrentClient = Clients.Caller;

        configuration.ClientConnectionCheckerAsync();

        return configuration.MeasurementTaskHandler != null;
    }

    public string GetHostIpAddress()
    {
        var ip = Context.GetHttpContext()?.Connection.RemoteIpAddress;

        if (ip == null)
        {
            return string.Empty;
        }

        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        return ip.ToString();
    }

    /// <summary>
    /// An empty target address falls back to the caller's own remote address, so UDP log lines go
    /// back to the requesting client by default. Always returns true.
    /// </summary>
    public bool ReconfigureLogSettings(LogLevel level, int udpPort, string udpIp)
    {
        if (string.IsNullOrEmpty(udpIp))
        {
            udpIp = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString();
        }

        Logging.UpdateAttachedLogger(level, CommonBodeDefinitions.RemoteMeasurementLogFileName, udpPort, udpIp);

        return true;
    }

    public async Task<string?> GetLogFiles()
    {
        // Get Server -> Client to backup current measurement log
        Log.Write(() => "GetLogFiles: START >>>", "RemoteDeviceManagement", level: LogLevel.Fatal);

        string? key = null;
        string? fileName = null;

        // The backup-done event is subscribed before the trigger is raised, so a fast reply cannot
        // slip past unobserved.
        var backupLogFilesEvent = new GlobalSystemEvent(CommonBodeDefinitions.LogFilesBackupDoneEventId);

        EventHandler<EventArgs<object>> onBackupDone = (_, _) =>
        {
            var backupDir = new DirectoryInfo(CommonBodeDefinitions.PathToLogFileBackup);

            // Only top-level *.zip files are considered. The one with the latest LastWriteTime is
            // taken as the backup just made, or null when the folder has none.
            var files = backupDir.GetFiles("*.zip", SearchOption.TopDirectoryOnly);

            // A fresh key is created on every reply. When no zip exists, fileName stays null and
            // the wait below runs until WaitUntilAsync gives up.
            key = Guid.NewGuid().ToString();

            LogFileCache[key] = files
                .OrderBy(fi => fi.LastWriteTime)
                .LastOrDefault()?.FullName;

            fileName = LogFileCache[key];
        };

        backupLogFilesEvent.Raised += onBackupDone;

        TriggerLogFilesBackupEvent.Raise();

        // Polls the flag the handler sets. When no reply arrives in time, key is still null and
        // null is returned to the client.
        await CommonExtensions.WaitUntilAsync(() => fileName != null, 750).ConfigureAwait(false);

        // Unsubscribing matters because the event object is created per call; a leftover handler
        // would write stray cache entries on later backups.
        backupLogFilesEvent.Raised -= onBackupDone;

        Log.Write(() => $"LOG FILES->>>> <{key}|{fileName}>", "RemoteDeviceManagement");

        return key;
    }

    /// <summary>
    /// Returns null rather than false when no session is open, so the client can tell "no session"
    /// apart from "client not reachable".
    /// </summary>
    public Task<bool?> IsClientConnected(int timeout)
    {
        return configuration.MeasurementTaskHandler != null
            ? configuration.CurrentClient.IsClientConnectedAsync(timeout)
            : Task.FromResult(default(bool?));
    }

    /// <summary>
    /// Like most getters here, this goes through Execute, so only the owning connection may call
    /// it, and it may trigger a lazy Initialize.
    /// </summary>
    public int GetHardwareRevision() => Execute(h => h.HardwareRevision);

    /// <summary>
    /// These two read the handler directly without the ownership check, so any connection gets
    /// false when no session exists instead of an exception.
    /// </summary>
    public bool GetIsActive() => configuration.MeasurementTaskHandler?.IsActive == true;

    public bool GetIsInitialized() => configuration.MeasurementTaskHandler?.IsInitialized == true;

    public bool GetIsSourceOn() => Execute(h => h.IsSourceOn);

    public DateTime GetInternalCalibrationDate() => Execute(h => h.InternalCalibrationDate);

    public DateTime GetFactoryCalibrationDate() => Execute(h => h.FactoryCalibrationDate);

    public int GetHardwareTimeout() => Execute(h => h.HardwareTimeout);

    public ReceiverBandwidth GetMaxBandwidth() => Execute(h => h.MaxBandwidth);

    public ReceiverBandwidth GetMinBandwidth() => Execute(h => h.MinBandwidth);

    public double GetAdcFrequency() => Execute(h => h.fSAdc);

    public Dictionary<MinMaxValue, double> GetMinMaxValues() => Execute(h => h.MinMaxValues);

    public Dictionary<double, PowerLimitsPoint> GetPowerLimits() => Execute(h => h.PowerLimits);

    public Task<Dictionary<SensorType, double>> GetSensorTemperaturesAsync()
        => ExecuteAsync(h => h.GetSensorTemperaturesAsync());

    /// <summary>
    /// Returns 16 when the handler is not the concrete MeasurementTaskHandler and therefore exposes
    /// no queue.
    /// </summary>
    public int GetMaxQueueSize() => Execute(h => h is MeasurementTaskHandler handler ? handler.Queue.QueueSize : 16);

    public int GetRxBufferFactor() => Execute(h => h.RxBufferFactor);

    public Task UpdateRxBufferFactorAsync(int value) => Execute(h => h.UpdateRxBufferFactorAsync(value));

    public bool GetForceDetectorMeasurement() => Execute(h => h.ForceDetectorMeasurement);

    public void UpdateForceDetectorMeasurementAsync(bool value) => Execute(h => h.UpdateForceDetectorMeasurementAsync(value));

    /// <summary>
    /// Every call replaces the stored channel with a new unbounded one and returns its reader,
    /// which SignalR streams to the caller. TaskDone results then go only to the newest channel.
    /// </summary>
    public ChannelReader<RemoteMeasurementResult> TaskDoneChannel()
    {
        configuration.TaskDoneChannel = System.Threading.Channels.Channel.CreateUnbounded<RemoteMeasurementResult>();
        return configuration.TaskDoneChannel.Reader;
    }

    public Task<bool> PerformAuxiliaryMeasurementAsync(bool performGroundLoopCheck)
        => Execute(h => h.PerformAuxiliaryMeasurementAsync(performGroundLoopCheck));

    /// <summary>
    /// Progress is sent with SendAsync here, not the SendSafeAsync wrapper used for the other
    /// notifications.
    /// </summary>
    public Task PerformInternalCalibrationAsync()
        => ExecuteAsync(h => h.PerformInternalCalibrationAsync(s =>
        {
            configuration.CurrentClient.SendAsync(Events.InternalCalibrationStatus, s);
        }));

    /// <summary>
    /// After loading, the date is read again through the ownership-checked getter, so the client
    /// receives the date of the calibration just loaded.
    /// </summary>
    public async Task<DateTime> LoadInternalCalibrationAsync()
    {
        await ExecuteAsync(h => h.LoadInternalCalibrationAsync()).ConfigureAwait(false);

        return GetInternalCalibrationDate();
    }

    /// <summary>
    /// The handler's value tuple is deconstructed and repacked into a Tuple in the same order for
    /// the client.
    /// </summary>
    public async Task<Tuple<double, double, ReceiverBandwidth, double, double>> GetSwitchoverValuesAsync(ReadOnlyDeviceConfiguration? deviceConfiguration = null)
    {
        var (switchoverFrequency, intermediateFrequency, bandwidth, maxGenerator, minGenerator) = await ExecuteAsync(h => h.GetSwitchoverValuesAsync(deviceConfiguration)).ConfigureAwait(false);

        return new Tuple<double, double, ReceiverBandwidth, double, double>(switchoverFrequency, intermediateFrequency, bandwidth, maxGenerator, minGenerator);
    }

    public Task<List<double>> GetCalibrationFrequenciesAsync() => ExecuteAsync(h => h.GetCalibrationFrequenciesAsync());

    public Task<double> GetIntermediateFrequencyAsync(ReadOnlyDeviceConfiguration deviceConfiguration)
        => ExecuteAsync(h => h.GetIntermediateFrequencyAsync(deviceConfiguration));

    public Task<double> GetSwitchoverFrequencyAsync(ReadOnlyDeviceConfiguration deviceConfiguration)
        => ExecuteAsync(h => h.GetSwitchoverFrequencyAsync(deviceConfiguration));

    /// <summary>
    /// The sequence number is stored on the suite kept in configuration before the handler
    /// precalculates. The measurement points are copied into an immutable list, so later changes to
    /// the argument list cannot affect the work.
    /// </summary>
    public Task PrecalculateCorrectionValuesAsync(
        Guid suiteId,
        int sequenceNumber,
        List<double> measurementPoints,
        double switchoverFrequency,
        double shortDelayTime, double rLoad)
    {
        configuration.GetOrAddMeasurementSuite(suiteId).SequenceNumber = sequenceNumber;

        return ExecuteAsync(h => h.PrecalculateCorrectionValuesAsync(suiteId, sequenceNumber,
            measurementPoints.ToImmutableList(), switchoverFrequency, shortDelayTime, rLoad));
    }

    public Task ResetInterpolationAsync(Guid suiteId) => ExecuteAsync(h => h.ResetInterpolationAsync(suiteId));

    /// <summary>
    /// The suite is looked up or created with the given mode. The configurations are passed on as a
    /// list of the read-only interface.
    /// </summary>
    public Task<double> GetMeasurementTime(ReadOnlyDeviceConfiguration[] measurementPointConfigurations, Guid id,
        MeasurementMode mode)
        => ExecuteAsync(h => h.GetMeasurementTimeAsync(
            configuration.GetOrAddMeasurementSuite(id, mode), measurementPointConfigurations.Cast<IReadOnlyDeviceConfiguration>().ToList()
        ));

    public Task InitializeMeasurementAsync(MeasurementMode measurementMode)
        => ExecuteAsync(h => h.InitializeMeasurementAsync(measurementMode));

    /// <summary>
    /// Runs for as long as the client keeps the upload stream open, reading each batch as it
    /// arrives. Each item either flushes the handler or enqueues one device configuration for its
    /// measurement suite.
    /// </summary>
    public async Task EnqueueNewTasksChannel(ChannelReader<RemoteMeasurementConfiguration> channel)
    {
        var connectionId = Context.ConnectionId;

        // The reader is stored in configuration, so the latest stream is the one the session knows
        // about.
        configuration.EnqueueTaskChannel = channel;

        Log.Write(() => "EnqueueNewTasksChannel @ " + connectionId, source: LogSource, level: LogLevel.Debug, sender: this);

        try
        {
            while (await configuration.EnqueueTaskChannel.WaitToReadAsync().ConfigureAwait(false))
            {
                while (configuration.EnqueueTaskChannel.TryRead(out var conf))
                {
                    // Each received item triggers the connection checker again, without awaiting.
                    configuration.ClientConnectionCheckerAsync();

                    // A negative sequence number is a flush marker, not a measurement. For
                    // example, an item with SequenceNumber -1 causes FlushAsync and reading
                    // continues with the next item.
                    if (conf.SequenceNumber < 0)
                    {
                        await ExecuteAsync(h => h.FlushAsync()).ConfigureAwait(false);
                        continue;
                    }

                    var suite = configuration.GetOrAddMeasurementSuite(conf.MeasurementSuiteId, conf.MeasurementMode);

                    // The suite's sequence number is updated before enqueuing, so the handler sees
                    // the number that belongs to this configuration.
                    suite.SequenceNumber = conf.SequenceNumber;

                    // When the handler is gone, the item is skipped instead of throwing.
                    await ( configuration.MeasurementTaskHandler?.EnqueueNewTaskAsync(
                        conf.DeviceConfiguration,
                        suite
                    ) ?? Task.CompletedTask ).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException oce)
        {
            Log.Write(
                () =>
                    $"{nameof(EnqueueNewTasksChannel)} [{configuration.MeasurementTaskHandler?.IsActive}]: {oce.Message} @ {connectionId}",
                source: LogSource,
                level: LogLevel.Debug, sender: this, exception: oce
            );

            // Cancelling the stream cancels the engine only when it is active and this connection
            // still owns the session. A stream abandoned by a client that has already been
            // replaced leaves the new owner's run alone. The exception is not rethrown, so the
            // stream ends normally.
            if (( configuration.MeasurementTaskHandler?.IsActive ?? false ) &&
                configuration.MeasurementClientId == connectionId)
            {
                await configuration.MeasurementTaskHandler.CancelEngineAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exp)
        {
            Log.Write(
                () => $"{nameof(configuration.EnqueueTaskChannel)}: {exp} @ {connectionId}",
                source: LogSource, level: LogLevel.Fatal, sender: this, exception: exp
            );

            // Any other failure is reported through VnaErrorHandler, whose subscriber from
            // Initialize forwards it to the current client, and is then rethrown.
            VnaErrorHandler.OnMidLayerException(this, ExceptionDispatchInfo.Capture(exp));

            throw;
        }

        Log.Write(
            () => $"{nameof(configuration.EnqueueTaskChannel)} -> {nameof(channel.Completion)} @ {connectionId}",
            source: LogSource,
            level: LogLevel.Debug, sender: this
        );
    }

    public Task ProcessQueueAsync() => ExecuteAsync(h => h.ProcessQueueAsync());

    public Task MeasurementCompletedAsync(bool powerDown)
        => ExecuteAsync(h => h.MeasurementCompletedAsync(powerDown));

    public Task CheckWatchdogAsync(bool throwOnTimeout)
        => ExecuteAsync(h => h.CheckWatchdogAsync(throwOnTimeout));

    public Task ResetAsync()
    {
        Log.Write(() => $"{nameof(ResetAsync)}...", source: LogSource, level: LogLevel.Info, sender: this);
        return ExecuteAsync(h => h.ResetAsync());
    }

    public Task ForceDeviceResetAsync()
    {
        Log.Write(() => $"{nameof(ForceDeviceResetAsync)}...", source: LogSource, level: LogLevel.Debug, sender: this);
        return ExecuteAsync(h => h.ForceDeviceResetAsync());
    }

    public Task CancelEngineAsync()
    {
        Log.Write(() => $"{nameof(CancelEngineAsync)}...", source: LogSource, level: LogLevel.Debug, sender: this);

        try
        {
            // Execute(h => h) runs the ownership check and returns the handler. The cast throws
            // when the handler is not the concrete MeasurementTaskHandler; that is logged at Fatal
            // and rethrown like any other failure.
            var taskHandler = (MeasurementTaskHandler)Execute(h => h);

            Log.Write(() => $"Cancel Engine: {taskHandler.TasksWaitingForSamples.Count} / {taskHandler.TasksProcessing.Count}", source: LogSource, level: LogLevel.Info);
            Log.Write(() => $"Queue: {taskHandler.Queue.PreBufferQueue.Count} / {taskHandler.Queue.ActiveTasks.Count}", source: LogSource, level: LogLevel.Info);

            return taskHandler.CancelEngineAsync();
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, source: LogSource, level: LogLevel.Fatal, sender: this, exception: exp);

            throw;
        }
    }

    /// <summary>
    /// Any connection can join the cancel-notice group; no ownership is required.
    /// </summary>
    public Task RegisterOnEngineCancelAsync() => Groups.AddToGroupAsync(Context.ConnectionId, "OnEngineCancelAsync");

    public Task ClearAsync() => ExecuteAsync(h => h.ClearAsync());

    /// <summary>
    /// Has no ownership check, and OnDisconnectedAsync calls it directly. The method name is passed
    /// to configuration.ShutDownAsync as its label.
    /// </summary>
    public Task ShutDownAsync()
        => configuration.ShutDownAsync(nameof(ShutDownAsync));

    /// <summary>
    /// Signs the client's challenge bytes with the TPM, so the client can check the result against
    /// the certificate from GetDeviceCertificate.
    /// </summary>
    public byte[]? AuthenticateDevice(byte[] challenge)
    {
        var z = bodeTpm.CreateSignatureFromData(challenge);

        return z;
    }

    /// <summary>
    /// Returns the raw bytes of the PEM certificate file, or null when the file does not exist.
    /// </summary>
    public byte[]? GetDeviceCertificate()
    {
        if (!File.Exists(CommonBodeDefinitions.DeviceCertificateFilePem))
        {
            return null;
        }

        return File.ReadAllBytes(CommonBodeDefinitions.DeviceCertificateFilePem);
    }

    /// <summary>
    /// Echoes the given time back to the caller. It throws when the caller no longer owns the
    /// session, so a client that was replaced finds out on its next keep-alive.
    /// </summary>
    public Task<TimeOnly> KeepServerConnectionAlive(TimeOnly time)
    {
        Log.Write(() => $"{nameof(KeepServerConnectionAlive)} @ {time:HH:mm:ss.fff}", source: LogSource, level: LogLevel.Trace, sender: this);

        if (Context.ConnectionId != configuration.MeasurementClientId)
        {
            Log.Write(() => $"{nameof(KeepServerConnectionAlive)}: {nameof(configuration.MeasurementClientId)} mismatch!",
                source: LogSource, level: LogLevel.Fatal, sender: this);

            throw new InvalidOperationException("ConnectionId");
        }

        return Task.FromResult(time);
    }

    /// <summary>
    /// Client-side method names used with SendSafeAsync; each property returns its own name. A few
    /// sends elsewhere use literal strings instead.
    /// </summary>
    public static class Events
    {
        public static string EngineStatus => nameof(EngineStatus);

        public static string InternalCalibrationStatus => nameof(InternalCalibrationStatus);

        public static string IsActiveChanged => nameof(IsActiveChanged);

        public static string IsSourceOnChanged => nameof(IsSourceOnChanged);

        public static string IsHardwareReadyChanged => nameof(IsHardwareReadyChanged);

        public static string AuxiliaryMeasurementReady => nameof(AuxiliaryMeasurementReady);

        public static string EngineCanceled => nameof(EngineCanceled);

        public static string CorruptSampleBlock => nameof(CorruptSampleBlock);

        public static string PhaseShiftErrorDetected => nameof(PhaseShiftErrorDetected);

        public static string UnhandledException => nameof(UnhandledException);

        public static string MidLayerException => nameof(MidLayerException);

        public static string EngineException => nameof(EngineException);

        public static string KeepClientConnectionAlive => nameof(KeepClientConnectionAlive);

        public static string ErrorDuringInternalCalibration => nameof(ErrorDuringInternalCalibration);
    }

    /// <summary>
    /// The names of the hub methods, as the clients invoke them.
    /// </summary>
    public static class Methods
    {
        public static string AuthenticateDevice => nameof(MeasurementHub.AuthenticateDevice);

        public static string CancelEngineAsync => nameof(MeasurementHub.CancelEngineAsync);

        public static string CheckWatchdogAsync => nameof(MeasurementHub.CheckWatchdogAsync);

        public static string ClearAsync => nameof(MeasurementHub.ClearAsync);

        public static string EnqueueNewTasksChannel => nameof(MeasurementHub.EnqueueNewTasksChannel);

        public static string ForceDeviceResetAsync => nameof(MeasurementHub.ForceDeviceResetAsync);

        public static string GetAdcFrequency => nameof(MeasurementHub.GetAdcFrequency);

        public static string GetCalibrationFrequenciesAsync => nameof(MeasurementHub.GetCalibrationFrequenciesAsync);

        public static string GetFactoryCalibrationDate => nameof(MeasurementHub.GetFactoryCalibrationDate);

        public static string GetForceDetectorMeasurement => nameof(MeasurementHub.GetForceDetectorMeasurement);

        public static string GetDeviceCertificate => nameof(MeasurementHub.GetDeviceCertificate);

        public static string GetHardwareRevision => nameof(MeasurementHub.GetHardwareRevision);

        public static string GetHardwareTimeout => nameof(MeasurementHub.GetHardwareTimeout);

        public static string GetHostIpAddress => nameof(MeasurementHub.GetHostIpAddress);

        public static string GetIntermediateFrequencyAsync => nameof(MeasurementHub.GetIntermediateFrequencyAsync);

        public static string GetInternalCalibrationDate => nameof(MeasurementHub.GetInternalCalibrationDate);

        public static string GetIsActive => nameof(MeasurementHub.GetIsActive);

        public static string GetIsInitialized => nameof(MeasurementHub.GetIsInitialized);

        public static string GetIsSourceOn => nameof(MeasurementHub.GetIsSourceOn);

        public static string GetLogFiles => nameof(MeasurementHub.GetLogFiles);

        public static string GetMaxBandwidth => nameof(MeasurementHub.GetMaxBandwidth);

        public static string GetMaxQueueSize => nameof(MeasurementHub.GetMaxQueueSize);

        public static string GetMeasurementTime => nameof(MeasurementHub.GetMeasurementTime);

        public static string GetMinBandwidth => nameof(MeasurementHub.GetMinBandwidth);

        public static string GetMinMaxValues => nameof(MeasurementHub.GetMinMaxValues);

        public static string GetPowerLimits => nameof(MeasurementHub.GetPowerLimits);

        public static string GetRxBufferFactor => nameof(MeasurementHub.GetRxBufferFactor);

        public static string GetSensorTemperaturesAsync => nameof(MeasurementHub.GetSensorTemperaturesAsync);

        public static string GetSwitchoverFrequencyAsync => nameof(MeasurementHub.GetSwitchoverFrequencyAsync);

        public static string GetSwitchoverValuesAsync => nameof(MeasurementHub.GetSwitchoverValuesAsync);

        public static string Initialize => nameof(MeasurementHub.Initialize);

        public static string InitializeMeasurementAsync => nameof(MeasurementHub.InitializeMeasurementAsync);

        public static string KeepServerConnectionAlive => nameof(MeasurementHub.KeepServerConnectionAlive);

        public static string LoadInternalCalibrationAsync => nameof(MeasurementHub.LoadInternalCalibrationAsync);

        public static string MeasurementCompletedAsync => nameof(MeasurementHub.MeasurementCompletedAsync);

        public static string PerformAuxiliaryMeasurementAsync => nameof(MeasurementHub.PerformAuxiliaryMeasurementAsync);

        public static string PerformInternalCalibrationAsync => nameof(MeasurementHub.PerformInternalCalibrationAsync);

        public static string PrecalculateCorrectionValuesAsync => nameof(MeasurementHub.PrecalculateCorrectionValuesAsync);

        public static string ProcessQueueAsync => nameof(MeasurementHub.ProcessQueueAsync);

        public static string ReconfigureLogSettings => nameof(MeasurementHub.ReconfigureLogSettings);

        public static string RegisterOnEngineCancelAsync => nameof(MeasurementHub.RegisterOnEngineCancelAsync);

        public static string ResetAsync => nameof(MeasurementHub.ResetAsync);

        public static string ResetInterpolationAsync => nameof(MeasurementHub.ResetInterpolationAsync);

        public static string ShutDownAsync => nameof(MeasurementHub.ShutDownAsync);

        public static string TaskDoneChannel => nameof(MeasurementHub.TaskDoneChannel);

        public static string UpdateForceDetectorMeasurementAsync => nameof(MeasurementHub.UpdateForceDetectorMeasurementAsync);

        public static string UpdateRxBufferFactorAsync => nameof(MeasurementHub.UpdateRxBufferFactorAsync);
    }

#region Private Methods

    /// <summary>
    /// The CallerMemberName argument carries the public hub method's name, for example
    /// GetHardwareRevision, into the log lines and exception messages of CheckHandlerPresent.
    /// </summary>
    private TResult Execute<TResult>(Func<IMeasurementTaskHandler, TResult> action,
        [System.Runtime.CompilerServices.CallerMemberName] string? caller = default)
    {
        var handler = CheckHandlerPresent(caller);

        return action(handler);
    }

    /// <summary>
    /// Same check as Execute for work that returns a plain Task. The task is returned unawaited, so
    /// faults from the handler surface to the client through it.
    /// </summary>
    private Task ExecuteAsync(Func<IMeasurementTaskHandler, Task> action,
        [System.Runtime.CompilerServices.CallerMemberName] string? caller = default)
    {
        var handler = CheckHandlerPresent(caller);

        return action(handler);
    }

    private Task<TResult> ExecuteAsync<TResult>(Func<IMeasurementTaskHandler, Task<TResult>> action,
        [System.Runtime.CompilerServices.CallerMemberName] string? caller = default)
    {
        var handler = CheckHandlerPresent(caller);

        return action(handler);
    }

    /// <summary>
    /// Check order: ownership first, then the configuration itself, then an existing handler, and
    /// finally a lazy Initialize. Non-owners are rejected before anything can start a session on
    /// their behalf.
    /// </summary>
    private IMeasurementTaskHandler CheckHandlerPresent(
        [System.Runtime.CompilerServices.CallerMemberName] string? caller = default)
    {
        if (Context.ConnectionId != configuration.MeasurementClientId)
        {
            Log.Write(() => $"{nameof(configuration.MeasurementClientId)}: {configuration.MeasurementClientId} vs. {Context.ConnectionId} @ {caller}",
                source: LogSource, level: LogLevel.Fatal, sender: this);
                
            throw new InvalidOperationException("ConnectionId @ " + caller);
        }

        if (configuration == null)
        {
            Log.Write(() => "configuration = null @ " + caller, source: LogSource, level: LogLevel.Fatal, sender: this);

            throw new InvalidOperationException(caller, new ArgumentNullException(nameof(configuration)));
        }

        if (configuration.MeasurementTaskHandler != null)
        {
            return configuration.MeasurementTaskHandler;
        }

        // Re-runs Initialize with the stored user label, which already carries the bracketed
        // address. Initialize can still return false, for example when the device is in use, and
        // then the method falls through to the exception below.
        if (Initialize(configuration.CurrentUser))
        {
            if (configuration.MeasurementTaskHandler != null)
            {
                return configuration.MeasurementTaskHandler;
            }
        }

        Log.Write(() => "MeasurementTaskHandler = null @ " + caller, source: LogSource, level: LogLevel.Fatal, sender: this);

        throw new InvalidOperationException(caller, new ArgumentNullException(nameof(configuration.MeasurementTaskHandler)));
    }

#endregion
}
