/*
 * Tracks vector network analyzer devices by subscribing to static device added and removed events
 * from several device families and turning each notification into a VnaDevice registered with
 * DeviceManagerBase. A static list of query delegates is also run in parallel to poll for
 * connected devices, and the results are joined into one list. Devices reached over Ethernet or
 * LAN get their description, lock state and user from a DeviceInfo record. For those devices a
 * SignalR management hub watcher mirrors remote lock, unlock and info changes into
 * ConnectedDevices, and when the hub closes the watcher either removes the device or reconnects.
 * The static enable flags should be set before any manager is created, since the constructor and
 * Dispose both read their current values.
 */
using MathNet.Numerics;

using Microsoft.AspNetCore.SignalR.Client;

using SolbeLor.Bode100.MidLayer;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.DemoDevice;
using SolbeLor.FRAnalyzer.MidLayer;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Manager;
using SolbeLor.Tools.Common.Manager.Items;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;
using SolbeLor.VectorNetworkAnalysis.Communication.Hosting;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Devices;

using System.Linq;
using System.Net.NetworkInformation;


namespace SolbeLor.VectorNetworkAnalysis.MidLayer;

public class VnaDeviceManager : DeviceManagerBase<IVnaDevice>
{
    /// <summary>
    /// Switches MathNet.Numerics to its managed provider once for the type, before any instance is
    /// constructed or static member is used.
    /// </summary>
    static VnaDeviceManager()
    {
        MathNet.Numerics.Control.UseManaged();
    }

    /// <summary>
    /// Read at construction to decide subscriptions, again at every connected-device query, and
    /// again in Dispose, so toggling it while a manager exists changes which handlers Dispose
    /// removes.
    /// </summary>
    public static bool EnableFraneoSupport { get; set; } = true;
    public static bool EnableDemoDevices { get; set; } = true;

    /// <summary>
    /// The dispatcher delegates go to the base class untouched. The four handlers are stored in
    /// fields so that Dispose can remove the exact instances that were subscribed here.
    /// </summary>
    public VnaDeviceManager(Action<Action> dispatcherAction, Action<Func<Task>> dispatcherActionAsync)
        : base(dispatcherAction, dispatcherActionAsync)
    {
        this.deviceAddedHandler = new(this,
                                      ((_, e) =>
                                       {
                                           this.OnDeviceAdded(e);
                                       }
                                      ));
        this.vnaDeviceAddedHandler = new(this,
                                         ((_, e) =>
                                          {
                                              this.OnVnaDeviceAdded(e);
                                          }
                                         ));
        this.deviceRemovedHandler = new(this,
                                        ((_, e) =>
                                         {
                                             // Removal builds a new DeviceItem from only the type
                                             // and serial number instead of looking up the
                                             // registered instance, and the removeType part of the
                                             // tuple is ignored.
                                             this.OnDeviceRemoved(new DeviceItem(e.info.Type, e.info.SerialNumber));
                                         }
                                        ));
        this.vnaDeviceRemovedHandler = new(this,
                                           ((_, e) =>
                                            {
                                                this.OnDeviceRemoved(e.device);
                                            }
                                           ));

        // Bode100 events are always subscribed. Bode500Device is not subscribed here and appears
        // only in ConnectedDevicesQueries.
        Bode100Device.DeviceAdded.Subscribe(this.deviceAddedHandler);
        Bode100Device.DeviceRemoved.Subscribe(this.deviceRemovedHandler);

        // The additional event lists are read once at this point, so events added to them after
        // construction are not subscribed by this instance.
        AdditionalDeviceAddedEvents.ForEach(i => i.Subscribe(this.vnaDeviceAddedHandler));
        AdditionalDeviceRemovedEvents.ForEach(i => i.Subscribe(this.vnaDeviceRemovedHandler));

        if (EnableFraneoSupport)
        {
            FRAnalyzerDevice.DeviceAdded.Subscribe(this.deviceAddedHandler);
            FRAnalyzerDevice.DeviceRemoved.Subscribe(this.deviceRemovedHandler);
        }

        if (EnableDemoDevices)
        {
            DemoDeviceManager.Value.DeviceAdded.Subscribe(this.deviceAddedHandler);
            DemoDeviceManager.Value.DeviceRemoved.Subscribe(this.deviceRemovedHandler);
        }
    }

    /// <summary>
    /// Each delegate receives the manager so the VnaDevices it creates are bound to it. Task.Run
    /// lets blocking queries run concurrently. Disabled families yield an empty list, and their
    /// flags are checked at query time rather than at registration.
    /// </summary>
    internal static List<Func<VnaDeviceManager, Task<IEnumerable<VnaDevice>>>> ConnectedDevicesQueries { get; } =
    [
        d => Task.Run(() => Bode100Device.QueryConnectedDevices().Select(i => new VnaDevice(i.Value, d))),
        d => Task.Run(() => Bode500Device.QueryConnectedDevices().Select(i => new VnaDevice(i.Value, d))),
        d => Task.Run(() => EnableFraneoSupport
                                ? FRAnalyzerDevice.ConnectedDevices.Select(i => new VnaDevice(i.Value, d))
                                : new List<VnaDevice>()
                     ),
        d => Task.Run(() => EnableDemoDevices
                                ? DemoDeviceManager.Value.QueryAvailableDevices().Select(i => new VnaDevice(i.Value, d))
                                : new List<VnaDevice>()
                     ),
    ];

    /// <summary>
    /// Static and shared by every manager instance. Only events present when a manager is
    /// constructed get its handlers.
    /// </summary>
    internal static List<GlobalEvent<VnaDevice>> AdditionalDeviceAddedEvents { get; } = [];
    internal static List<GlobalEvent<(VnaDevice device, RemoveType removeType)>> AdditionalDeviceRemovedEvents { get; } = [];

    private readonly GlobalEventHandler<DeviceInformation> deviceAddedHandler;
    private readonly GlobalEventHandler<VnaDevice> vnaDeviceAddedHandler;
    private readonly GlobalEventHandler<(DeviceInformation info, RemoveType removeType)> deviceRemovedHandler;
    private readonly GlobalEventHandler<(VnaDevice device, RemoveType removeType)> vnaDeviceRemovedHandler;

    /// <summary>
    /// Lazy so the demo manager is created only on first use and then shared by all manager
    /// instances.
    /// </summary>
    private static readonly Lazy<DemoDeviceManager> DemoDeviceManager = new(() => new DemoDeviceManager());

    protected virtual void OnDeviceAdded(DeviceInformation info)
    {
        base.OnDeviceAdded(new VnaDevice(info, this));
    }

    /// <summary>
    /// Handles VnaDevice notifications by merging them into an existing entry with the same Key or
    /// by registering a clone. A blank serial number throws InvalidOperationException whose message
    /// is just "SerialNumber".
    /// </summary>
    protected virtual void OnVnaDeviceAdded(VnaDevice device)
    {
        if (string.IsNullOrWhiteSpace(device.SerialNumber))
        {
            throw new InvalidOperationException(nameof(device.SerialNumber));
        }

        lock (this.AddRemoveLock)
        {
            // ConnectedDevices may be null; the null-conditional plus "is true" treats that as
            // "not found", so the device falls through to being added.
            if (this.ConnectedDevices?.TryGetValue(device.Key, out var deviceItem) is true)
            {
                if (deviceItem is VnaDevice existingDevice)
                {
                    // For network devices the lock state and user come from DeviceInfo, not from
                    // the notification's own IsInUse and CurrentUser.
                    if (existingDevice.Connection is DeviceConnectionType.Ethernet or DeviceConnectionType.Lan)
                    {
                        UpdateIpAddress(existingDevice);
                    }
                    else
                    {
                        existingDevice.IsInUse = device.IsInUse;
                        existingDevice.CurrentUser = device.CurrentUser;
                    }
                }
                else
                {
                    ((IDeviceItem)deviceItem).IsInUse = device.IsInUse;
                }

                // The creation timestamp is always taken from the incoming notification, whichever
                // branch ran above.
                deviceItem.Hardware.Created = device.Hardware.Created;

                // A repeated notification always raises DeviceLocked or DeviceReleased, even when
                // the in-use state has not changed.
                if (deviceItem.IsInUse)
                {
                    this.DeviceLocked.Raise(this, deviceItem);
                }
                else
                {
                    this.DeviceReleased.Raise(this, deviceItem);
                }

                return;
            }

            // The clone is bound to this manager, so the registered instance is separate from the
            // object carried by the notification.
            var vnaDevice = device.Clone(this);

            if (vnaDevice.Connection is DeviceConnectionType.Ethernet or DeviceConnectionType.Lan)
            {
                UpdateIpAddress(vnaDevice);
            }

            // Registering before starting the watcher matters because the watcher's callbacks find
            // the device through ConnectedDevices.TryGetValue.
            base.OnDeviceAdded(vnaDevice);

            // HOTPATCH
            // Post-signalr device update merge to update device in use
            if (vnaDevice.Connection is DeviceConnectionType.Ethernet or DeviceConnectionType.Lan)
            {
                // Fire-and-forget; the watcher handles its own failures with retries and logging.
                _ = Task.Run(() => this.CreateDeviceStatusWatcherAsync(vnaDevice));
            }
        }

        // Reads DeviceInfo from the incoming notification's AdditionalData, captured as device,
        // but writes to the vnaDevice argument, which may be the already-registered instance.
        // Without embedded data it starts an unawaited network fetch, so the properties update
        // some time after this returns.
        void UpdateIpAddress(VnaDevice vnaDevice)
        {
            var deviceInfo = device.Hardware.AdditionalData.OfType<DeviceInfo>().FirstOrDefault();
            if (deviceInfo != null)
            {
                UpdateVnaDeviceProperties(vnaDevice, deviceInfo);
            }
            else
            {
                _ = Task.Run(() => this.UpdateVnaDevicePropertiesAsync(vnaDevice));
            }
        }
    }

    /// <summary>
    /// The base is disposed first. Handlers are removed only on explicit disposal, and the flags
    /// are re-read here to decide which families to unsubscribe from.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (!disposing)
        {
            return;
        }

        Bode100Device.DeviceAdded.Remove(this.deviceAddedHandler);
        Bode100Device.DeviceRemoved.Remove(this.deviceRemovedHandler);

        AdditionalDeviceAddedEvents.ForEach(i => i.Remove(this.vnaDeviceAddedHandler));
        AdditionalDeviceRemovedEvents.ForEach(i => i.Remove(this.vnaDeviceRemovedHandler));

        if (EnableFraneoSupport)
        {
            FRAnalyzerDevice.DeviceAdded.Remove(this.deviceAddedHandler);
            FRAnalyzerDevice.DeviceRemoved.Remove(this.deviceRemovedHandler);
        }

        if (EnableDemoDevices)
        {
            DemoDeviceManager.Value.DeviceAdded.Remove(this.deviceAddedHandler);
            DemoDeviceManager.Value.DeviceRemoved.Remove(this.deviceRemovedHandler);
        }
    }

    /// <summary>
    /// All queries are started before anything is awaited, so they run concurrently. If any query
    /// throws, WhenAll throws and no list is returned.
    /// </summary>
    protected override async Task<IEnumerable<IVnaDevice>> QueryConnectedDevicesAsync()
    {
        var tasks = ConnectedDevicesQueries.Select(i => i(this)).ToList();

        await Task.WhenAll(tasks.ToArray()).ConfigureAwait(false);
        var devices = new List<VnaDevice>();
        // Results are concatenated in list order: Bode100, Bode500, FRAnalyzer, demo, then any
        // delegates added later. Reading Result here does not block because every task has already
        // completed.
        foreach (var task in tasks)
        {
            devices.AddRange(task.Result);
        }

        return devices;
    }

    /// <summary>
    /// Copies DeviceInfo fields onto the device and its Hardware. Callers ensure deviceInfo is not
    /// null.
    /// </summary>
    private static void UpdateVnaDeviceProperties(VnaDevice device, DeviceInfo deviceInfo)
    {
        device.Description = deviceInfo.Description;
        device.IsInUse = deviceInfo.IsInUse;
        device.CurrentUser = deviceInfo.CurrentUser;
        device.Color = deviceInfo.Color;
        device.Hardware.MinimalBodeAnalyzerSuiteVersion = deviceInfo.MinimalBodeAnalyzerSuiteVersion;
        device.Status = deviceInfo.Status;
    }

    /// <summary>
    /// Fetches DeviceInfo from the device's connection URL using its serial number. A null result
    /// leaves the device unchanged.
    /// </summary>
    private async Task UpdateVnaDevicePropertiesAsync(VnaDevice device)
    {
        var deviceInfo = await DeviceInfo.GetFromDeviceAsync(device.Hardware.GetDeviceConnectionUrl(), device.SerialNumber)
                                         .ConfigureAwait(false);

        // Safety net if something went wriggly
        if (deviceInfo is not null)
        {
            UpdateVnaDeviceProperties(device, deviceInfo);
        }
    }

    /// <summary>
    /// Connects to the device's management hub and mirrors remote events into this manager. A
    /// failed attempt retries recursively with retriesLeft reduced by one, so the default of 10
    /// allows up to 11 attempts in total.
    /// </summary>
    private async Task CreateDeviceStatusWatcherAsync(VnaDevice device, int retriesLeft = 10)
    {
        var logPrefix = $"DeviceStatusWatcher @ {device.Key}";
        HubConnection? managementHub = null;
        // Set when a failed attempt disposes the hub, so the Closed handler that this disposal
        // triggers returns early instead of removing or reconnecting the device.
        var watcherAbandoned = false;
        try
        {
            var info = device.Hardware;
            managementHub = Host<Communication.Hubs.ManagementHub, ManagementHubConfiguration>.GetHubConnection(info.GetDeviceIpAddress(),
                                                                   (int)info.GetDeviceManagementHubPort(),
                                                                   info.GetDeviceProtocolSchema(),
                                                                   true);
            managementHub.On<string, string>(DeviceEvents.DeviceLocked,
                                             (key, currentUser) =>
                                             {
                                                 Log.Write(() => $"{logPrefix}: {DeviceEvents.DeviceLocked} @ {key}|{currentUser} ", "RemoteDeviceManagement", LogLevel.Info, this);

                                                 // The key sent by the hub only has to be a prefix of
                                                 // device.Key. For example, a key "ABC" matches a
                                                 // device.Key starting with "ABC", and anything else
                                                 // is logged and ignored.
                                                 if (!device.Key.StartsWith(key))
                                                 {
                                                     Log.Write(() => $"{logPrefix}: {key} != {device.Key}", "RemoteDeviceManagement", LogLevel.Info, this);
                                                     return;
                                                 }

                                                 // Looking the device up again means an event that
                                                 // arrives after the device was removed from
                                                 // ConnectedDevices does nothing.
                                                 if (this.ConnectedDevices.TryGetValue(device.Key, out var deviceItem))
                                                 {
                                                     this.LockDevice(deviceItem);

                                                     // HOTPATCH
                                                     // Post-signalr device update merge to update device in use
                                                     if (deviceItem is VnaDevice vnaDevice)
                                                     {
                                                         vnaDevice.CurrentUser = currentUser;
                                                     }
                                                 }
                                             }
                                            );
            managementHub.On<string>(DeviceEvents.DeviceUnlocked,
                                     (key) =>
                                     {
                                         Log.Write(() => $"{logPrefix}: {DeviceEvents.DeviceUnlocked} @ {key}", "RemoteDeviceManagement", LogLevel.Info, this);

                                         if (!device.Key.StartsWith(key))
                                         {
                                             Log.Write(() => $"{logPrefix}: {key} != {device.Key}", "RemoteDeviceManagement", LogLevel.Info, this);
                                             return;
                                         }

                                         // Mirrors the lock handler: the device is released and
                                         // its current user cleared, provided it is still
                                         // registered.
                                         if (this.ConnectedDevices.TryGetValue(device.Key, out var deviceItem))
                                         {
                                             this.ReleaseDevice(deviceItem);

                                             // HOTPATCH
                                             // Post-signalr device update merge to update device in use
                                             if (deviceItem is VnaDevice vnaDevice)
                                             {
                                                 vnaDevice.CurrentUser = null;
                                             }
                                         }
                                     }
                                    );
            // Any info change re-fetches the whole DeviceInfo record over the network instead of
            // applying a payload.
            managementHub.On(DeviceEvents.DeviceInfoChanged,
                             async () =>
                             {
                                 Log.Write(() => $"{logPrefix}: {DeviceEvents.DeviceInfoChanged}", "RemoteDeviceManagement", LogLevel.Info, this);
                                 await this.UpdateVnaDevicePropertiesAsync(device).ConfigureAwait(false);
                             }
                            );

            // Reconnect attempts by the hub client are only logged; lock state is not touched
            // while reconnecting.
            managementHub.Reconnecting += (a) =>
                                          {
                                              Log.Write(() => $"{logPrefix}: Reconnecting", "RemoteDeviceManagement", LogLevel.Warning, this);
                                              return Task.CompletedTask;
                                          };
            managementHub.Reconnected += (a) =>
                                         {
                                             Log.Write(() => $"{logPrefix}: Reconnected", "RemoteDeviceManagement", LogLevel.Info, this);
                                             return Task.CompletedTask;
                                         };
            // Runs when the connection closes for good. The device is removed if it is no longer
            // reachable; otherwise a fresh watcher is started.
            managementHub.Closed += async (a) =>
                                    {
                                        if (watcherAbandoned)
                                        {
                                            return;
                                        }

                                        Log.Write(() => $"{logPrefix}: Closed", "RemoteDeviceManagement", LogLevel.Info, this);

                                        // LAN devices only: if no local network interface has a
                                        // DNS suffix containing the device's IP address string,
                                        // the device is removed without trying an HTTP check.
                                        if (device.Connection == DeviceConnectionType.Lan)
                                        {
                                            var interfaces = NetworkInterface.GetAllNetworkInterfaces().Select(i => i.GetIPProperties());
                                            if (interfaces.All(i => !i.DnsSuffix.Contains(info.GetDeviceIpAddress().ToString())))
                                            {
                                                this.OnDeviceRemoved(device);

                                                Log.Write(() => $"{logPrefix}: {nameof(this.OnDeviceRemoved)} [{nameof(NetworkInterface)}]", "RemoteDeviceManagement", LogLevel.Info, this);
                                                return;
                                            }
                                        }

                                        var deviceUrl = $"{info.GetDeviceProtocolSchema()}://{info.GetDeviceIpAddress()}:{info.GetDeviceManagementHubPort()}";
                                        if (await DeviceInfo.GetFromDeviceAsync(deviceUrl, device.SerialNumber)
                                                            .ConfigureAwait(false) is null)
                                        {
                                            this.OnDeviceRemoved(device);

                                            Log.Write(() => $"{logPrefix}: {nameof(this.OnDeviceRemoved)} [{nameof(DeviceInfo)}]", "RemoteDeviceManagement", LogLevel.Info, this);
                                            return;
                                        }

                                        // The new watcher is called without retriesLeft, so each
                                        // reconnection after a close starts with a fresh budget of
                                        // 10 retries.
                                        await this.CreateDeviceStatusWatcherAsync(device).ConfigureAwait(false);
                                    };

            // The hub must be started before RegisterForDeviceEvents is invoked, and
            // DeviceStatusWatcher is assigned only after both succeed, so a failed attempt never
            // becomes the device's watcher.
            await managementHub.StartAsync().ConfigureAwait(false);
            await managementHub.InvokeAsync("RegisterForDeviceEvents").ConfigureAwait(false);

            device.DeviceStatusWatcher = managementHub;

            Log.Write(() => $"{logPrefix}: {managementHub.State}", "RemoteDeviceManagement", LogLevel.Info, this);
        }
        catch (Exception exp)
        {
            // The flag is set before DisposeAsync because disposal can raise Closed, which must
            // not start a second watcher alongside the retry below.
            if (managementHub is not null)
            {
                watcherAbandoned = true;
                await managementHub.DisposeAsync().ConfigureAwait(false);
            }

            // The log level is Warning while retries remain and Error on the final failure.
            Log.Write(() =>
                      {
                          return $"{logPrefix}: {exp.Message} [{retriesLeft}]";
                      }, "RemoteDeviceManagement", retriesLeft > 0 ? LogLevel.Warning : LogLevel.Error, this, exp);

            // The retry starts immediately without a delay. Once retriesLeft reaches 0, the
            // exception is logged and swallowed, and the device keeps no watcher.
            if (retriesLeft > 0)
            {
                await this.CreateDeviceStatusWatcherAsync(device, retriesLeft - 1).ConfigureAwait(false);
                return;
            }
        }
    }
}
