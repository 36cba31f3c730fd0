/*
 * Holds the state of one remote measurement session for a device: its client proxy, task handler,
 * result channel and a cache of measurement suites keyed by id. A keep-alive loop on a 10-second
 * timer pings the client, and if the ping fails or the echoed time differs, it starts
 * ShutDownAsync. ShutDownAsync tears the session down in a fixed order: the result channel, then
 * the task handler, then the suites, then the keep-alive timer, and finally it calls
 * CloseDeviceCallback. GetOrAddMeasurementSuite creates suites through the connected device
 * registered under SerialNumber and resets each suite it returns to Init.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Manager;
using SolbeLor.VectorNetworkAnalysis.Communication.Hubs;
using SolbeLor.VectorNetworkAnalysis.Communication.Measurement;
using SolbeLor.VectorNetworkAnalysis.Communication.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

public class MeasurementHubConfiguration
{
    private static readonly string LogSource = "RemoteDeviceManagement";
    /// <summary>
    /// Serializes arming and disarming of the keep-alive timer, so DisableKeepAliveAsync and
    /// ClientConnectionCheckerAsync never change it at the same time.
    /// </summary>
    private readonly SemaphoreSlim keepAliveLock = new(1, 1);

    /// <summary>
    /// Per instance, so ShutDownAsync disposes and clears only this session's suites.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IInternalMeasurementSuite> MeasurementSuites = new();

    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked.Exchange, so only the first of overlapping
    /// ShutDownAsync calls runs the teardown.
    /// </summary>
    private int shutDownStarted;

    private readonly System.Timers.Timer clientConnectionCheckerTimer;

    public string SerialNumber { get; set; } = null!;
    public Func<string, Task> CloseDeviceCallback { get; set; } = null!;
    public string MeasurementClientId { get; set; } = null!;
    public string CurrentUser { get; set; } = null!;
    public IMeasurementTaskHandler MeasurementTaskHandler { get; set; } = null!;
    public ISingleClientProxy CurrentClient { get; set; } = null!;
    public GlobalSystemEvent<ConfigurationBlocks> ConfigurationChangedEvent { get; set; } = null!;
    public ChannelReader<RemoteMeasurementConfiguration> EnqueueTaskChannel { get; set; } = null!;
    public Channel<RemoteMeasurementResult> TaskDoneChannel { get; set; } = null!;

    public MeasurementHubConfiguration()
    {
        // The timer is created stopped, with a 10-second auto-resetting interval, and starts only
        // once ClientConnectionCheckerAsync enables it.
        clientConnectionCheckerTimer = new(10000d);
        clientConnectionCheckerTimer.AutoReset = true;
        clientConnectionCheckerTimer.Stop();

        clientConnectionCheckerTimer.Elapsed += (_, _) =>
        {
            // The returned task is discarded, so failures of the ping are handled inside
            // ClientConnectionCheckerAsync, which then shuts the session down.
            _ = ClientConnectionCheckerAsync(true);
        };
    }

    public async Task ShutDownAsync([CallerMemberName] string? method = null, [CallerFilePath] string? filePath = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        Log.Write(() => $"{nameof(ShutDownAsync)} [{MeasurementTaskHandler?.IsActive}]", LogSource, LogLevel.Debug, this);

        // A second call made while a teardown is running, such as one from a failed keep-alive
        // ping, returns at once.
        if (Interlocked.Exchange(ref shutDownStarted, 1) == 1) return;
        
        // Completing the writer lets readers of TaskDoneChannel finish, and clearing CurrentClient
        // makes any keep-alive tick that still fires fail and end in the guard above.
        TaskDoneChannel?.Writer.Complete();
        TaskDoneChannel = null;
        CurrentClient = null;

        // The handler is cancelled, cleared, marked complete and shut down in that order before it
        // is disposed and released.
        if (MeasurementTaskHandler != null)
        {
            Log.Write(() => $"CancelEngineAsync...", LogSource, LogLevel.Info, this);
            await MeasurementTaskHandler.CancelEngineAsync().ConfigureAwait(false);
            
            Log.Write(() => $"ClearAsync...", LogSource, LogLevel.Info, this);
            await MeasurementTaskHandler.ClearAsync().ConfigureAwait(false);

            Log.Write(() => $"MeasurementCompletedAsync...", LogSource, LogLevel.Info, this);
            await MeasurementTaskHandler.MeasurementCompletedAsync(true).ConfigureAwait(false);

            Log.Write(() => $"ShutDownAsync...", LogSource, LogLevel.Info, this);
            await MeasurementTaskHandler.ShutDownAsync().ConfigureAwait(false);
            
            (MeasurementTaskHandler as MeasurementTaskHandler)?.Dispose();
            MeasurementTaskHandler = null;
        }
        
        // Keys are copied first and TryGetValue skips suites removed in the meantime; each
        // remaining suite is marked ShuttingDown before it is disposed.
        MeasurementSuites.Keys.ToList().ForEach(i =>
        {
            if (!MeasurementSuites.TryGetValue(i, out var suite)) return;
            suite.UpdateSuiteState(MeasurementSuiteState.ShuttingDown);
            suite.Dispose();
        });
        
        MeasurementSuites.Clear();
        
        ConfigurationChangedEvent?.Dispose();
        ConfigurationChangedEvent = null;
        
        await DisableKeepAliveAsync(method, filePath, lineNumber).ConfigureAwait(false);

        // When a measurement client is attached, waits CommonDefinitions.HardwareTimeout before
        // closing the device.
        if (!String.IsNullOrWhiteSpace(MeasurementClientId))
        {
            await Task.Delay(CommonDefinitions.HardwareTimeout).ConfigureAwait(false);
        }
        
        await CloseDeviceCallback(SerialNumber).ConfigureAwait(false);

        // The configuration outlives a session (device host with KeepAlive), so a later session shuts down again.
        shutDownStarted = 0;
    }
    
    /// <summary>
    /// Without timerElapsed, this only re-arms the timer for another 10 seconds. On a timer tick it
    /// also starts a background ping: success calls this method again to re-arm the timer, and
    /// failure starts ShutDownAsync.
    /// </summary>
    public async Task ClientConnectionCheckerAsync(bool timerElapsed = false)
    {
        var utcNow = DateTime.UtcNow;
        
        Log.Write(() =>$"{nameof(ClientConnectionCheckerAsync)} @ {utcNow:HH:mm:ss.fff}", LogSource, LogLevel.Trace, this
        );
        
        await keepAliveLock.WaitAsync().ConfigureAwait(false);

        try
        {
            if (timerElapsed)
            {
                Log.Write(() =>$"{nameof(ClientConnectionCheckerAsync)} @ {utcNow:HH:mm:ss.fff}: {nameof(timerElapsed)} == {true.ToString()}", LogSource, LogLevel.Info, this
                );
                
                // The ping runs as a detached task, and its nested call waits for the lock only
                // until this invocation releases it.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (CurrentClient == null)
                        {
                            Log.Write(() => $"{nameof(ClientConnectionCheckerAsync)}: {nameof(CurrentClient)} = NULL @ {utcNow:HH:mm:ss.fff}", LogSource, LogLevel.Error, this);

                            throw new ArgumentNullException(nameof(CurrentClient));
                        }

                        Log.Write(() => $"{nameof(ClientConnectionCheckerAsync)} KeepClientConnectionAlive @ {utcNow:HH:mm:ss.fff}", LogSource, LogLevel.Info, this);

                        var response = await CurrentClient.InvokeAsync<DateTime>("KeepClientConnectionAlive", utcNow, CancellationToken.None).ConfigureAwait(false);

                        // The client must echo the exact timestamp it was sent; for example,
                        // sending 12:00:00.123 and receiving anything else counts as a lost
                        // connection.
                        if (response != utcNow)
                        {
                            Log.Write(() => $"{nameof(ClientConnectionCheckerAsync)}: {nameof(response)} = {response:HH:mm:ss.fff} @ {utcNow:HH:mm:ss.fff}", LogSource, LogLevel.Error, this);

                            throw new ArgumentException(nameof(response));
                        }
                        
                        await ClientConnectionCheckerAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Log.Write(() => $"{nameof(ClientConnectionCheckerAsync)} {nameof(timerElapsed)} @ {utcNow:HH:mm:ss.fff}", LogSource, LogLevel.Error, this, e);
                        _ = ShutDownAsync();
                    }
                });
            }

            // Setting Interval and Enabled restarts the 10-second countdown, so each successful
            // ping postpones the next tick.
            clientConnectionCheckerTimer.Interval = 10000d;
            clientConnectionCheckerTimer.Enabled = true;
        }
        finally
        {
            keepAliveLock.Release();
        }
    }

    /// <summary>
    /// Stops the keep-alive timer under the same lock; the caller details are only passed on to the
    /// log.
    /// </summary>
    public async Task DisableKeepAliveAsync(
        [CallerMemberName] string? method = null, [CallerFilePath] string? filePath = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        var utcNow = DateTime.UtcNow;
        
        Log.Write(() =>$"{nameof(DisableKeepAliveAsync)} @ {utcNow:HH:mm:ss.fff}", LogSource, LogLevel.Debug, this,
            method: method, filePath: filePath, lineNumber: lineNumber);

        await keepAliveLock.WaitAsync().ConfigureAwait(false);

        try
        {
            clientConnectionCheckerTimer.Stop();
            clientConnectionCheckerTimer.Enabled = false;
        }
        finally
        {
            keepAliveLock.Release();
        }
    }
     
    /// <summary>
    /// Returns the cached suite for id or creates one through the device, then applies a requested
    /// mode and resets the suite's state.
    /// </summary>
    internal IInternalMeasurementSuite GetOrAddMeasurementSuite(Guid id, MeasurementMode? measurementMode = null)
    {
        // Keeps fewer than 100 cached suites before adding one by removing entries other than id.
        // Which key is removed first follows the dictionary's enumeration order, not the entries'
        // age.
        while (MeasurementSuites.Count >= 100)
        {
            MeasurementSuites.TryRemove(MeasurementSuites.Keys.FirstOrDefault(i => i != id), out _);
        }
        
        var measurementSuite = MeasurementSuites.GetOrAdd(id, _ =>
        {
            // The device must be registered under SerialNumber and implement IVnaDevice; otherwise
            // creation throws InvalidOperationException and nothing is cached.
            if (!ManagementHub.ConnectedDevices.TryGetValue(SerialNumber, out var device) 
                || device is not IVnaDevice vnaDevice)
            {
                Log.Write(() => $"{nameof(ManagementHub.ConnectedDevices)}[{SerialNumber}] = {false.ToString()}", LogSource, LogLevel.Error, null);
                
                throw new InvalidOperationException(nameof(GetOrAddMeasurementSuite));
            }

            // When no mode is given, the suite is created with the enum's default value.
            var measurementSuite = (IInternalMeasurementSuite)vnaDevice.CreateSuite(MeasurementTaskHandler, measurementMode!.GetValueOrDefault());
            measurementSuite.Id = id;
            measurementSuite.AutoHandleErrors = false;
            measurementSuite.EnableWatchDog = false;

            return measurementSuite;
        });
        
        // An existing suite changes mode only when a different mode is passed; null keeps its
        // current mode.
        if ((measurementMode.HasValue) && (measurementSuite.MeasurementMode != measurementMode))
        {
            measurementSuite.UpdateMeasurementMode(measurementMode.Value);
        }

        // Every returned suite, new or cached, is reset to Init.
        measurementSuite.UpdateSuiteState(MeasurementSuiteState.Init);

        return measurementSuite;
    }
}
