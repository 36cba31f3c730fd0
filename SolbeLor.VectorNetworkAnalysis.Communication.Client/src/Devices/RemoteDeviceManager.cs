using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.Client.FileResources;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using SolbeLor.VectorNetworkAnalysis.Communication.Hosting;
using SolbeLor.VectorNetworkAnalysis.Communication.Hubs;
using SolbeLor.VectorNetworkAnalysis.Communication.Measurement;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;
using SolbeLor.VectorNetworkAnalysis.MidLayer;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Devices;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Client.Devices;

/// <summary>
/// Handles the remote device management, which is required for VNA devices that do not offer direct hardware access,
/// e.g. because of USB only interface.
/// </summary>
public static class RemoteDeviceManager
{
    /// <summary>
    /// Enables remote device support by adding the necessary queries to the device manager,
    /// and setting up the hardware addition logic.
    /// </summary>
    public static void EnableRemoteDeviceSupport()
    {
        // Add remote devices to the scan
        VnaDeviceManager.ConnectedDevicesQueries.Add(async d =>
        {
            var foundDevices = await BodeDiscovery.QueryConnectedBodeDevicesAsync(100).ConfigureAwait(false);
            // Every discovered device is wrapped together with the argument of the scan query.
            return foundDevices.Select(i => new RemoteVnaDevice(i.Value, d));
        });
        BodeDiscovery.DeviceAdded.Subscribe(DeviceAddedHandler);
        BodeDiscovery.DeviceRemoved.Subscribe(DeviceRemovedHandler);
        VnaDeviceManager.AdditionalDeviceAddedEvents.Add(DeviceAdded);
        VnaDeviceManager.AdditionalDeviceRemovedEvents.Add(DeviceRemoved);
    }

    /// <summary>
    /// Event that is raised, when a new device is added to the system.
    /// </summary>
    static readonly GlobalEvent<VnaDevice> DeviceAdded = new("RemoteDeviceManager", nameof(DeviceAdded));
    /// <summary>
    /// Handler object for the DeviceAdded event.
    /// </summary>
    static readonly GlobalEventHandler<DeviceInformation> DeviceAddedHandler = new("RemoteDeviceManager", (s, e) =>
    {
        // The discovery information is wrapped so that device manager listeners receive a
        // VnaDevice.
        DeviceAdded.Raise(s, new RemoteVnaDevice(e));
    });

    /// <summary>
    /// Event that is raised, when a device is removed from the system.
    /// </summary>
    static readonly GlobalEvent<(VnaDevice, RemoveType)> DeviceRemoved = new("RemoteDeviceManager", nameof(DeviceRemoved));
    /// <summary>
    /// Handler object for the DeviceRemoved event.
    /// </summary>
    static readonly GlobalEventHandler<(DeviceInformation, RemoveType)> DeviceRemovedHandler = new("RemoteDeviceManager", (s, e) =>
    {
        // The removal kind is kept together with the wrapped device.
        DeviceRemoved.Raise(s, (new RemoteVnaDevice(e.Item1), e.Item2));
    });

    /// <summary>
    /// An object, used to lock opening multiple devices at the same time, specifically in the UpdateAsync method.
    /// </summary>
    static readonly object OpenLock = new();

    /// <summary>
    /// Opens a remote VNA device and returns a measurement task handler for it.
    /// </summary>
    /// <param name="device">The VNA device to open.</param>
    /// <param name="user">The name of the process. If not assigned, the application name will be used.</param>
    /// <param name="engineStatusCallback">A callback that is called on any changes of the underlying engine.</param>
    /// <param name="internalCalibrationStatusCallback">A callback that is called on any changes of the internal calibration steps of the device.</param>
    /// <param name="logData">The configuration for internal logging.</param>
    /// <returns>The measurement task handler associated with the device.</returns>
    public static IMeasurementTaskHandler Open(RemoteVnaDevice device, string user, Action<double>? engineStatusCallback = null, Action<double>? internalCalibrationStatusCallback = null, LogSettingsData? logData = null)
    {
        // Opening, including any upload and retry, runs under this lock, so devices are opened one
        // at a time.
        lock (OpenLock)
        {
            return CreateMeasurementTaskHandler(
                device,
                user,
                engineStatusCallback,
                internalCalibrationStatusCallback,
                false,
                logData);
        }
    }

    /// <summary>
    /// Creates the actual measurement task handler. In case of an error, the creation is retried once with a forced upload, otherwise null is returned.
    /// </summary>
    /// <param name="device">The VNA device to open.</param>
    /// <param name="user">The name of the process. If not assigned, the application name will be used.</param>
    /// <param name="engineStatusCallback">A callback that is called on any changes of the underlying engine.</param>
    /// <param name="internalCalibrationStatusCallback">A callback that is called on any changes of the internal calibration steps of the device.</param>
    /// <param name="forceUpload">Ensures that the task tries uploading the package again, in case the first trial fails.</param>
    /// <param name="logData">The configuration for internal logging.</param>
    /// <param name="measurementPort">The port on which the measurement hub may be reachable.</param>
    /// <returns>The measurement task handler associated with the device.</returns>
    internal static IMeasurementTaskHandler? CreateMeasurementTaskHandler(RemoteVnaDevice device, string user, Action<double>? engineStatusCallback = null, Action<double>? internalCalibrationStatusCallback = null, bool forceUpload = false, LogSettingsData? logData = null, ushort? measurementPort = null)
    {
        try
        {
            // The work runs on the thread pool because the calling thread blocks in Wait below,
            // and the continuations must not need it.
            var task = Task.Run(async () =>
            {
                IDisposable? engineStatus = null;
                IDisposable? calibrationStatus = null;
                RemoteMeasurementTaskHandler? measurementTaskHandler = null;
                try
                {
                    // A name that already contains '@' is taken as decorated, so retries reuse it
                    // unchanged. For example, "App" with version 1.2 over USB becomes "App 1.2 @
                    // <machine> [USB]".
                    if (!user.Contains('@'))
                    {
                        var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(2) ?? "v?";

                        user = $"{user} {version} @ {Environment.MachineName}";

                        if (device.Connection == DeviceConnectionType.EthernetViaUsb)
                            user += " [USB]";
                    }

                    var info = device.Hardware;

                    // PrepareHostAsync does not throw on failure; it returns port 0 instead.
                    measurementPort = await PrepareHostAsync(info, engineStatusCallback, forceUpload, measurementPort)
                        .ConfigureAwait(false);

                    // The handler gets a way to prepare the host again on the same port, without a
                    // forced upload or progress reporting.
                    measurementTaskHandler = new RemoteMeasurementTaskHandler(info, user, measurementPort.Value,
                        () => PrepareHostAsync(info, null, false, measurementPort));

                    // The hub subscriptions are disposed in the finally block, so the callbacks
                    // are forwarded only while the handler is being opened.
                    engineStatus = measurementTaskHandler.DeviceHub.On<double>("EngineStatus",
                        engineStatusCallback ?? (_ => { }));
                    calibrationStatus =
                        measurementTaskHandler.DeviceHub.On<double>("InternalCalibrationStatus",
                            internalCalibrationStatusCallback ?? (_ => { }));

                    // Progress stays just below 100 during initialisation, so that the 100
                    // reported after the task finishes marks full completion.
                    engineStatusCallback?.Invoke(99.999_91);
                    if (!await measurementTaskHandler.InitializeAsync(engineStatusCallback, logData).ConfigureAwait(false))
                    {
                        // A forced-upload attempt that still fails to initialise returns null
                        // instead of recursing, so there is at most one retry.
                        if (forceUpload)
                            return null;

                        Log.Write(() => $"{nameof(CreateMeasurementTaskHandler)}->{nameof(measurementTaskHandler.InitializeAsync)} = {bool.FalseString} => {nameof(forceUpload)}", "RemoteDeviceManagement", LogLevel.Warning);
                        // The retry runs inside this task with a forced upload and reuses the port
                        // already obtained.
                        return CreateMeasurementTaskHandler(device, user, engineStatusCallback,
                            internalCalibrationStatusCallback, true, logData, measurementPort);
                    }

                    engineStatusCallback?.Invoke(99.999_99);
                    return (IMeasurementTaskHandler?)measurementTaskHandler;
                }
                catch (Exception e)
                {
                    Log.Write(() => e.Message, "RemoteDeviceManagement", LogLevel.Error, exception: e);

                    try
                    {
                        // The remote side is asked to shut down only over a live connection. A
                        // failure here is only logged, so the original exception is the one
                        // rethrown.
                        if (measurementTaskHandler?.DeviceHub?.State == HubConnectionState.Connected)
                            await measurementTaskHandler.DeviceHub.InvokeAsync("ShutDownAsync").ConfigureAwait(false);
                    }
                    catch (Exception shutdownException)
                    {
                        Log.Write(() => e.Message, "RemoteDeviceManagement", LogLevel.Warning, exception: shutdownException);
                    }

                    // Without a hub, or with a disconnected one, the exception is rethrown without
                    // local cleanup. Otherwise the handler is shut down and disposed first.
                    if (measurementTaskHandler?.DeviceHub is null ||
                        measurementTaskHandler.DeviceHub.State == HubConnectionState.Disconnected)
                        throw;

                    await measurementTaskHandler.ShutDownAsync().ConfigureAwait(false);
                    await measurementTaskHandler.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
                finally
                {
                    engineStatus?.Dispose();
                    calibrationStatus?.Dispose();
                }
            });
            // Wait wraps any exception from the task in an AggregateException, which is handled
            // below.
            task.Wait();

            engineStatusCallback?.Invoke(100);
            return task.Result;
        }
        catch (AggregateException e)
        {
            Log.Write(() => e.Message, "RemoteDeviceManagement", LogLevel.Warning, exception: e);

            // The error is reported for the device before any retry.
            VnaErrorHandler.OnMidLayerException(device, ExceptionDispatchInfo.Capture(e));

            // An exception from any attempt gets one more try with a forced upload. The port is
            // not passed here, so that attempt starts without a known port.
            if (!forceUpload)
                return CreateMeasurementTaskHandler(device, user, engineStatusCallback, internalCalibrationStatusCallback, true, logData);

            return null;
        }
    }

    /// <summary>
    /// Prepares the host. If the hardware is not opened, the host does not host the device communication host.
    /// In that case, the engine will initialize the host with the hosts information, as we need to open the device in any case.
    /// </summary>
    /// <param name="device">The device that should be opened.</param>
    /// <param name="engineStatusCallback">A callback that is called on any notifiable events of the underlying engine.</param>
    /// <param name="forceUpload">Ensures that the task tries uploading the package again, in case the first trial fails.</param>
    /// <param name="port">The port on which the device communication host should be hosted, if already known.</param>
    /// <returns>The port on which the device communication host is hosted.</returns>
    internal static async Task<ushort> PrepareHostAsync(DeviceInformation device, Action<double>? engineStatusCallback, bool forceUpload = false, ushort? port = null)
    {
        // A fresh management connection is used for each call and is disposed on every path.
        var deviceHub = Host<ManagementHub, ManagementHubConfiguration>.GetHubConnection(device.GetDeviceIpAddress(), device.GetDeviceManagementHubPort(), device.GetDeviceProtocolSchema());

        try
        {
            await deviceHub.StartAsync().ConfigureAwait(false);
            engineStatusCallback?.Invoke(0.01);

            var hostTargetRuntime = await deviceHub.InvokeAsync<string>(nameof(ManagementHub.HostRuntimeIdentifier)).ConfigureAwait(false);

            // Windows runtime identifiers are reduced to "win-<last segment>", for example
            // "win10-x64" becomes "win-x64".
            if (hostTargetRuntime.StartsWith("win", StringComparison.OrdinalIgnoreCase))
                hostTargetRuntime = $"win-{hostTargetRuntime.Split('-').Last()}";

            var name = "SolbeLor.VectorNetworkAnalysis.DeviceCommunicationHost";
            // The package hash identifies the package when checking availability, uploading and
            // opening the device.
            var hostPackageHash = Files.DeviceCommunicationHostHash(hostTargetRuntime);

            // The executable name gets ".exe" only for Windows runtimes.
            if(hostTargetRuntime.StartsWith("win", StringComparison.OrdinalIgnoreCase))
                name += ".exe";

            // The signature is optional. If it cannot be read, an empty string is sent with the
            // upload.
            var hostPackageSignature = string.Empty;
            try
            {
                hostPackageSignature = Files.DeviceCommunicationHostSignature(hostTargetRuntime);
                Log.Write(() => $"hostSignature:{hostPackageSignature}", "RemoteDeviceManagement", LogLevel.Debug);
            }
            catch (Exception signatureException)
            {
                Log.Write(() => "Host signature missing.", "RemoteDeviceManagement", LogLevel.Warning, signatureException);
            }

            // The package is uploaded when forced, or when the host lacks a package with this
            // hash.
            if (forceUpload || !await deviceHub.InvokeAsync<bool>(nameof(ManagementHub.IsHostPackageAvailable), hostPackageHash).ConfigureAwait(false))
            {
                // Send the host executable to the host
                var hostPackage = Files.DeviceCommunicationHost(hostTargetRuntime);
                // Capacity 4 lets at most four chunks (1 MiB) queue before the writer has to wait
                // for the hub to read.
                var hostChannel = Channel.CreateBounded<byte[]>(4);

                // The stream is handed to the hub before any chunk is written. Otherwise the
                // writer would stall once four chunks fill the channel.
                await deviceHub.SendAsync(nameof(ManagementHub.UploadHostPackage), hostPackageHash, hostPackageSignature, hostChannel.Reader).ConfigureAwait(false);

                // The chunks are 256 KiB, and the last one may be shorter. For example, a 600 KiB
                // package goes as 256, 256 and 88 KiB, with progress reported as 0, about 42.7 and
                // about 85.3 percent.
                for (var i = 0; i < hostPackage.Length; i += 262144)
                {
                    await hostChannel.Writer.WaitToWriteAsync().ConfigureAwait(false);

                    var package = hostPackage.Skip(i).Take(262144).ToArray();

                    await hostChannel.Writer.WriteAsync(package).ConfigureAwait(false);
                    engineStatusCallback?.Invoke(i * 100.0 / hostPackage.Length);
                }
                // Completing the writer ends the stream, so the remote side can finish the upload.
                hostChannel.Writer.Complete();

                // After an upload the host must report the package by its hash, otherwise this
                // counts as a failure.
                if (!await deviceHub.InvokeAsync<bool>(nameof(ManagementHub.IsHostPackageAvailable), hostPackageHash)
                    .ConfigureAwait(false))
                    throw new InvalidOperationException(nameof(ManagementHub.IsHostPackageAvailable));
            }

            port = await deviceHub.InvokeAsync<ushort>(nameof(ManagementHub.OpenDevice), device.SerialNumber, hostPackageHash, name, port).ConfigureAwait(false);
            // The management connection is only needed to set up the device communication host.
            // Measurement uses the returned port.
            await deviceHub.StopAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Any failure is logged and reported as port 0 instead of being thrown.
            Log.Write(() => e.Message, "Generic", LogLevel.Critical, exception: e);
            return 0;
        }
        finally
        {
            await deviceHub.DisposeAsync();
        }
        return port.Value;
    }
}
