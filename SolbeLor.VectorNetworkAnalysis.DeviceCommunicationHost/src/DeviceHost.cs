/*
 * Parses command-line options into Parameter, finds the analyzer with the requested serial number,
 * and serves it through a MeasurementHub host on the given address and port until the session
 * ends. PrepareHostAsync must complete first, because RunHostAsync and WaitForClient read the
 * parameter field with the null-forgiving operator. One ManualResetEvent ties the shutdown paths
 * together: the close-device callback, the parent-process exit handler and the SIGTERM handler set
 * it, and WaitForClient blocks on it. Two named global events are raised, one after the host has
 * started and one after it has stopped.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using CommandLine;
using Microsoft.Extensions.DependencyInjection;
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Bode500.Engine;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.EmbeddedDevice;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.Embedded.BoardHelper;
using SolbeLor.Embedded.Helper;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.Hosting;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;
using SolbeLor.VectorNetworkAnalysis.Communication.Hubs;
using SolbeLor.VectorNetworkAnalysis.Communication.Interfaces;
using SolbeLor.VectorNetworkAnalysis.DeviceCommunicationHost.Properties;
using SolbeLor.VectorNetworkAnalysis.MidLayer;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Devices;

namespace SolbeLor.VectorNetworkAnalysis.DeviceCommunicationHost;

public class DeviceHost : IHostRunner
{
    /// <summary>
    /// Stays null until parsing succeeds; every later member relies on it being set.
    /// </summary>
    private Parameter? parameter;

    public async Task PrepareHostAsync(string[] args)
    {
        // Logging is attached at Debug before the arguments are parsed, so parse errors are
        // written too; the configured level replaces it further down.
        Logging.UpdateAttachedLogger(LogLevel.Debug, CommonBodeDefinitions.RemoteMeasurementLogFileName);

        var result = Parser.Default.ParseArguments<Parameter>(args)
            .WithParsed(
                p =>
                {
                    this.parameter = p;
                })
            .WithNotParsed(
                e =>
                {
                    foreach (var error in e)
                    {
                        Log.Write(() => $"{error.Tag}: {error.StopsProcessing}");
                    }
                });
        // On a parse failure this returns without setting parameter, so RunHostAsync cannot be
        // used afterwards.
        if (result.Tag == ParserResultType.NotParsed || this.parameter == null)
        {
            return;
        }

        // Measures the free space on the drive of the entry assembly, falling back to the root "/"
        // when that location is null; below 1e7 bytes (10 MB) it only logs a warning and carries
        // on.
        var freeSpace = new DriveInfo(Directory.GetDirectoryRoot(Assembly.GetEntryAssembly()?.Location ?? "/")).AvailableFreeSpace;
        if (freeSpace < 1e7)
        {
            Log.Write(() => $"==> {nameof(DeviceCommunicationHost)} @ {this.parameter.SerialNumber}: {nameof(freeSpace)} = {freeSpace}!!!");
        }

        Log.Level = this.parameter.LogLevel;
        // With Debug set, the method polls every 10 ms until a debugger attaches, with no timeout.
        if (!this.parameter.Debug)
        {
            return;
        }

        Log.Write(() => $"{nameof(DeviceCommunicationHost)} @ {this.parameter.SerialNumber}-{this.parameter.InstanceKey} -> {nameof(Debugger.IsAttached)}...", this.parameter.LogLevel);
        while (!Debugger.IsAttached)
        {
            await Task.Delay(10).ConfigureAwait(false);
        }

        Log.Write(() => $"{nameof(DeviceCommunicationHost)} @ {this.parameter.SerialNumber}-{this.parameter.InstanceKey} -> {nameof(Debugger.IsAttached)}!", this.parameter.LogLevel);
    }

    public async Task RunHostAsync()
    {
        IVnaDevice? device = null;
        VnaDeviceManager.EnableDemoDevices = false;
        // The two delegates run dispatched actions and functions inline on the calling thread.
        var deviceManager = new VnaDeviceManager(action => action(), func => func());
        // A null device-type answer counts as false, so only a confirmed Bode500 takes the
        // engine's own enumeration path.
        if (CommonBodeDefinitions.IsDeviceType(Tools.Common.Devices.DeviceType.Bode500).GetValueOrDefault())
        {
            var devices = Bode500Engine<Bode500R1Device>.StaticDevice.EnumerateDevices();
            if (devices.TryGetValue(this.parameter!.SerialNumber, out var deviceInformation))
            {
                device = new VnaDevice(deviceInformation, deviceManager);
            }
        }

        // Fallback search: the connected devices are fetched once, then that result is scanned for
        // a case-insensitive serial match every 10 ms until a match or the 1000 ms token expires,
        // so device can still be null here.
        if (device == null)
        {
            var devices = await deviceManager.SearchConnectedDevicesAsync().ConfigureAwait(false);
            var cts = new CancellationTokenSource(1000);
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    device = devices.FirstOrDefault(i => i.Key.Equals(this.parameter!.SerialNumber, StringComparison.OrdinalIgnoreCase)).Value;
                }
                catch (InvalidOperationException exp)
                {
                    Log.Write(() => exp.Message, LogLevel.Warning, exp);
                }

                if (device != null)
                {
                    break;
                }

                Log.Write(() => $"VnaDeviceManager {nameof(VnaDeviceManager.SearchConnectedDevicesAsync)}...", LogLevel.Debug);
                await Task.Delay(10).ConfigureAwait(false);
            }
        }
        else
        {
            // Reached only when the engine path found the device; calibration data is loaded in
            // the background and the task is discarded.
            var _ = Task.Run(() => Bode500DeviceCalibration.GetCalibrationData((IEmbeddedDevice)new Bode500R1Device()));
        }

        // Publishes the device, possibly null, under its serial number; WaitForClient reads it
        // back from here.
        ManagementHub.ConnectedDevices[this.parameter!.SerialNumber] = device;
        // Starts unsignalled; setting it ends the current wait in WaitForClient.
        var appRunning = new ManualResetEvent(false);
        var configuration = new MeasurementHubWithEngineConfiguration
        {
            SerialNumber = this.parameter.SerialNumber,
        };
        PosixSignalRegistration? closeSignal = null;

        Process? parentProcess = null;
        // When a parent process id is given, its exit clears KeepAlive and the client id and
        // signals, so the host shuts down even while a client is connected.
        if (this.parameter.ParentProcessId.HasValue)
        {
            parentProcess = Process.GetProcessById(this.parameter.ParentProcessId.Value);
            parentProcess.EnableRaisingEvents = true;
            parentProcess.Exited += (_, _) =>
            {
                Log.Write(() => $"ParentProcessId.Exited -> exit", LogLevel.Debug);
                this.parameter.KeepAlive = false;
                configuration.MeasurementClientId = null;
                appRunning.Set();
            };
        }

        // Clears the client id and signals; with KeepAlive set, WaitForClient then resets the
        // event and waits for the next client instead of exiting.
        configuration.CloseDeviceCallback = _ =>
        {
            Log.Write(() => $"{nameof(configuration.CloseDeviceCallback)} @ {this.parameter.SerialNumber}-{this.parameter.InstanceKey} [{device?.IsInUse}|{(device as VnaDevice)?.CurrentUser}]", LogLevel.Debug);
            configuration.MeasurementClientId = null;
            appRunning.Set();
            return Task.CompletedTask;
        };

        var measurementHost = new Host<MeasurementHub, MeasurementHubConfiguration>(this.parameter.IpAddress, this.parameter.Port, configuration);
        // Registers a TpmBode500 instance as the IBodeTpm singleton in the host's service
        // container.
        measurementHost.OnConfigureServices = services => services.AddSingleton<IBodeTpm>(new TpmBode500());
        try
        {
            Log.Write(() => $"{nameof(DeviceCommunicationHost)} @ {this.parameter.SerialNumber}-{this.parameter.InstanceKey} -> {nameof(measurementHost.StartAsync)}...", LogLevel.Debug);
            await measurementHost.StartAsync().ConfigureAwait(false);
            // Registered after the host's own signal handling, so that it runs first and keeps the host up
            // while a client is connected.
            if (this.parameter.KeepAlive)
            {
                closeSignal = PosixSignalRegistration.Create(
                    PosixSignal.SIGTERM,
                    c =>
                    {
                        Log.Write(() => $"SIGTERM -> exit", LogLevel.Debug);
                        // Cancelling suppresses the default termination. KeepAlive is cleared, and
                        // the event is set at once only when no client is connected; otherwise the
                        // close callback sets it later and the host exits after that session.
                        c.Cancel = true;
                        this.parameter.KeepAlive = false;
                        if (string.IsNullOrWhiteSpace(configuration.MeasurementClientId))
                        {
                            appRunning.Set();
                        }
                    });
            }
            // Raised after StartAsync returned, under a name built from the serial number and
            // instance key.
            var exitEvent = new GlobalSystemEvent($"{nameof(MeasurementHub)}-{this.parameter.SerialNumber}-{this.parameter.InstanceKey}");
            exitEvent.Raise();
            // Blocks this thread synchronously until WaitForClient returns.
            this.WaitForClient(appRunning, configuration);
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, exception: exp);
        }

        // Stop and dispose also run after an exception in the try block.
        await measurementHost.StopAsync().ConfigureAwait(false);
        measurementHost.Dispose();

        Log.Write(() => $"{nameof(DeviceCommunicationHost)} @ {this.parameter.SerialNumber}-{this.parameter.InstanceKey} -> {nameof(measurementHost.StopAsync)}", LogLevel.Debug);
        // The same name with an Exit suffix, raised once the host has stopped.
        var exitEvent2 = new GlobalSystemEvent($"{nameof(MeasurementHub)}-{this.parameter.SerialNumber}-{this.parameter.InstanceKey}-{nameof(Host<MeasurementHub, MeasurementHubConfiguration>.Exit)}");
        exitEvent2.Raise();

        closeSignal?.Dispose();
        parentProcess?.Dispose();
    }

    /// <summary>
    /// Each completed client session with KeepAlive still set leads to one more recursive call that
    /// waits for the next session.
    /// </summary>
    private void WaitForClient(ManualResetEvent appRunning, MeasurementHubWithEngineConfiguration configuration)
    {
        var device = ManagementHub.ConnectedDevices.GetValueOrDefault(this.parameter!.SerialNumber);
        Log.Write(() => $"{nameof(DeviceCommunicationHost)} @ {this.parameter.SerialNumber}-{this.parameter.InstanceKey} [{device.IsInUse}|{(device as VnaDevice)?.CurrentUser}] " +
                        $"-> {this.parameter.IpAddress}:{this.parameter.Port}", LogLevel.Debug);
        // Without KeepAlive, the first wait is bounded by RemoteDeviceConnectionTimeout. A signal
        // returns at once. On timeout with no client id the method also returns, so the host
        // stops; with a client connected it falls through to the unbounded wait.
        if (!this.parameter.KeepAlive)
        {
            if (appRunning.WaitOne(CommonDefinitions.RemoteDeviceConnectionTimeout))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(configuration.MeasurementClientId))
            {
                Log.Write(() => $"{nameof(configuration.MeasurementClientId)} = {configuration.MeasurementClientId} @ {this.parameter.SerialNumber}-{this.parameter.InstanceKey} -> {nameof(Host.StopAsync)}", LogLevel.Warning);
                return;
            }
        }

        // Example: KeepAlive true and a client closes the device; the callback sets the event and
        // KeepAlive stays true, so control resets and recurses. After SIGTERM or parent exit,
        // KeepAlive is false and this returns.
        appRunning.WaitOne();
        if (!this.parameter.KeepAlive)
        {
            return;
        }

        // Without the reset the event would stay signalled and the next WaitOne would return at
        // once.
        appRunning.Reset();
        Log.Write(() => $"{nameof(this.WaitForClient)} @ {this.parameter.SerialNumber}-{this.parameter.InstanceKey} [{device.IsInUse}|{(device as VnaDevice)?.CurrentUser}]" +
                        $" -> {this.parameter.IpAddress}:{this.parameter.Port}", LogLevel.Debug);
        this.WaitForClient(appRunning, configuration);
    }
}

/// <summary>
/// Bound by the CommandLine parser; help texts are looked up in the resource class by the given
/// names.
/// </summary>
public class Parameter
{
    [Option('k', nameof(InstanceKey), Required = true, ResourceType = typeof(Resources), HelpText = nameof(Resources.InstanceKeyHelp))]
    public string InstanceKey { get; set; }

    [Option('s', nameof(SerialNumber), Required = true, ResourceType = typeof(Resources), HelpText = nameof(Resources.SerialNumberHelp))]
    public string SerialNumber { get; set; }

    [Option('p', nameof(Port), Required = true, ResourceType = typeof(Resources), HelpText = nameof(Resources.PortHelp))]
    public int Port { get; set; }

    /// <summary>
    /// The default "*" is passed unchanged to the Host as its listen address.
    /// </summary>
    [Option('i', nameof(IpAddress), Required = false, Default = "*", ResourceType = typeof(Resources), HelpText = nameof(Resources.IpAddressHelp))]
    public string IpAddress { get; set; }

    [Option('l', nameof(LogLevel), Required = false, Default = LogLevel.Warning, ResourceType = typeof(Resources), HelpText = nameof(Resources.LogLevelHelp))]
    public LogLevel LogLevel { get; set; }

    /// <summary>
    /// Also changed at runtime: the SIGTERM handler and the parent-exit handler set it to false to
    /// end the wait loop.
    /// </summary>
    [Option('a', nameof(KeepAlive), Required = false, Default = false, ResourceType = typeof(Resources), HelpText = nameof(Resources.KeepAliveHelp))]
    public bool KeepAlive { get; set; }

    /// <summary>
    /// Has only a long option name; when given, the host follows that process's lifetime.
    /// </summary>
    [Option(nameof(ParentProcessId), Required = false, Default = null, ResourceType = typeof(Resources), HelpText = nameof(Resources.ParentProcessIdHelp))]
    public int? ParentProcessId { get; set; }

    [Option('d', nameof(Debug), Required = false, Default = false, ResourceType = typeof(Resources), HelpText = nameof(Resources.DebugHelp))]
    public bool Debug { get; set; }

    [Option('c', nameof(ClientIpAddress), Required = false, ResourceType = typeof(Resources), HelpText = nameof(Resources.ClientIpAddressHelp))]
    public string ClientIpAddress { get; set; }
}
