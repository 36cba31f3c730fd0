/*
 * Tracks the devices a subclass discovers in an observable dictionary keyed by Key, and marks
 * devices in use through named SingleGlobalInstance holds built from each device's ToString().
 * SearchConnectedDevicesAsync disposes and clears the current set, then fills it from
 * QueryConnectedDevicesAsync, while OnDeviceAdded and OnDeviceRemoved let a subclass feed in later
 * changes. Each change to ConnectedDevices goes through a dispatcher delegate under AddRemoveLock.
 * LockDevice and ReleaseDevice take or drop the named hold and raise the shared lock or unlock
 * system event with the serial number, whose handlers update IsInUse and raise DeviceLocked or
 * DeviceReleased.
 */
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SolbeLor.Tools.Common.Manager
{
    public abstract class DeviceManagerBase<TDeviceItem> : IDisposable where TDeviceItem : class, IDeviceItem
    {
        /// <summary>
        /// Holds the SingleGlobalInstance of each device this manager locked, so the named hold
        /// lasts until ReleaseDevice, OnDeviceRemoved or Dispose disposes it; entries match by the
        /// item's Equals and GetHashCode, not by reference.
        /// </summary>
        private readonly ConcurrentDictionary<TDeviceItem, SingleGlobalInstance> lockedDevices = new();
        /// <summary>
        /// Guards the dispatcher-bound changes to ConnectedDevices in this class; it is protected
        /// so subclasses can take the same lock.
        /// </summary>
        protected object AddRemoveLock { get; } = new();

        private readonly GlobalSystemEvent<string> lockEvent;
        private readonly GlobalSystemEvent<string> unlockEvent;

        protected DeviceManagerBase(Action<Action> dispatcherAction, Action<Func<Task>> dispatcherActionAsync)
        {
            // Initial values
            ConnectedDevices = new ObservableDictionary<string, TDeviceItem>();
            DispatcherAction = dispatcherAction;
            DispatcherActionAsync = dispatcherActionAsync;

            // Global Events
            DeviceAdded = new GlobalEvent<TDeviceItem>(this, nameof(DeviceAdded));
            DeviceRemoved = new GlobalEvent<TDeviceItem>(this, nameof(DeviceRemoved));
            DeviceReleased = new GlobalEvent<TDeviceItem>(this, nameof(DeviceReleased));
            DeviceLocked = new GlobalEvent<TDeviceItem>(this, nameof(DeviceLocked));

            // Global system events
            lockEvent = new GlobalSystemEvent<string>(nameof(DeviceManagerBase<TDeviceItem>) + "-LOCK");
            // nameof drops the type argument, so the names are "DeviceManagerBase-LOCK" and
            // "DeviceManagerBase-UNLOCK" for every TDeviceItem.
            unlockEvent = new GlobalSystemEvent<string>(nameof(DeviceManagerBase<TDeviceItem>) + "-UNLOCK");
            // The handlers look the device up by the serial number carried in the event, set
            // IsInUse and re-raise through DeviceLocked or DeviceReleased.
            lockEvent.Raised += OnDeviceLocked;
            unlockEvent.Raised += OnDeviceUnlocked;
        }

        ~DeviceManagerBase()
        {
            // Without disposing, only the lock holds are released and the system events disposed;
            // the cleanup of ConnectedDevices and the unsubscription are skipped.
            Dispose(false);
        }

        public GlobalEvent<TDeviceItem> DeviceAdded { get; }
        public GlobalEvent<TDeviceItem> DeviceRemoved { get; }
        public GlobalEvent<TDeviceItem> DeviceReleased { get; }
        public GlobalEvent<TDeviceItem> DeviceLocked { get; }
        public Action<Action> DispatcherAction { get; }
        public Action<Func<Task>> DispatcherActionAsync { get; }

        protected internal ObservableDictionary<string, TDeviceItem> ConnectedDevices { get; set; }

        protected abstract Task<IEnumerable<TDeviceItem>> QueryConnectedDevicesAsync();

        public virtual async Task<ObservableDictionary<string, TDeviceItem>> SearchConnectedDevicesAsync()
        {
            Log.Write(()=> "SearchConnectedDevicesAsync ...", "Generic", LogLevel.Warning);
            // Disposes and empties the previous set first, so devices that vanished since the last
            // search do not linger.
            await CleanUpConnectedDevicesAsync().ConfigureAwait(false);
            foreach (var device in await QueryConnectedDevicesAsync().ConfigureAwait(false))
            {
                // The hold is probed before the item is published, so the stored item already
                // carries its in-use state.
                device.IsInUse = IsDeviceInUse(device);
                // Under the lock of the added and removed events, which discovery raises meanwhile,
                // and on the dispatcher, as those events change the collection.
                lock (AddRemoveLock)
                {
                    // The indexer overwrites by Key, so of two queried items with Key "A1" the
                    // later one stays.
                    DispatcherAction.Invoke(() => ConnectedDevices[device.Key] = device);
                }
            }
            
            Log.Write(()=>$"SearchConnectedDevicesAsync ({ConnectedDevices.Count}) DONE!", "Generic", LogLevel.Warning);

            // Returns the live collection, not a snapshot, so later add and remove events show up
            // in it.
            return ConnectedDevices;
        }

        public virtual bool IsDeviceInUse(TDeviceItem device)
        {
            // A device counts as in use when no hold named after its ToString() can be created,
            // for example "Unknown-A1" for an Unknown-type item with Key "A1" under
            // DeviceItem.ToString().
            var created = SingleGlobalInstance.TryCreate(out var singleInstance, device.ToString());
            // A hold made only for the probe is freed at once, so the probe itself never blocks a
            // later LockDevice.
            singleInstance?.Dispose();
            return !created;
        }

        public virtual bool LockDevice(TDeviceItem device)
        {
            var created = SingleGlobalInstance.TryCreate(out var globalInstance, device.ToString());
            // Returns false with no side effects when the hold cannot be taken.
            if (!created)
            {
                return false;
            }

            lockedDevices[device] = globalInstance;
            device.IsInUse = true;
            // Carries the serial number, which the handlers match against ConnectedDevices keys;
            // the match works where Key equals SerialNumber, as in DeviceItem.
            lockEvent.Raise(device.SerialNumber);

            return true;
        }

        public virtual void ReleaseDevice(TDeviceItem device, bool force = false)
        {
            // Without force, only devices found in lockedDevices are released; with force the
            // release still runs for a device this manager never locked, leaving instance null but
            // still clearing IsInUse and raising the unlock event.
            if (device == null || !lockedDevices.TryGetValue(device, out var instance) && !force)
            {
                return;
            }

            instance?.Dispose();

            lockedDevices.TryRemove(device, out _);
            device.IsInUse = false;
            unlockEvent.Raise(device.SerialNumber);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // ToList snapshots the keys before each ReleaseDevice call removes its entry.
            foreach (var device in lockedDevices.Keys.ToList())
            {
                ReleaseDevice(device);
            }

            if (disposing)
            {
                // Runs the cleanup on the thread pool and blocks until each item is disposed and
                // the collection cleared.
                Task.Run(CleanUpConnectedDevicesAsync).Wait();
                lockEvent.Raised -= OnDeviceLocked;
                unlockEvent.Raised -= OnDeviceUnlocked;
            }

            lockEvent?.Dispose();
            unlockEvent?.Dispose();
        }

        protected virtual void OnDeviceAdded(TDeviceItem device)
        {
            // Items whose serial number contains the unknown-serial marker are neither stored nor
            // announced through DeviceAdded.
            if (device.SerialNumber.Contains(Devices.DeviceDefinitions.DeviceWithUnknownSerialNumber))
            {
                return;
            }

            lock (AddRemoveLock)
            {
                DispatcherAction.Invoke(() =>
                {
                    if (ConnectedDevices != null)
                    {
                        ConnectedDevices[device.Key] = device;
                    }

                    // Raised after the entry is stored, and also when ConnectedDevices is null.
                    DeviceAdded.Raise(this, device);
                });
            }
        }

        /// <summary>
        /// Takes the base DeviceItem rather than TDeviceItem, so a removal can be reported for an
        /// item of another type; only its Key, its Type and the type test are used.
        /// </summary>
        protected virtual void OnDeviceRemoved(Items.DeviceItem device)
        {
            lock (AddRemoveLock)
            {
                if (ConnectedDevices?.TryGetValue(device.Key, out var deviceItem) == true)
                {
                    // For a known key, removing the entry, dropping its hold, disposing the item
                    // and raising DeviceRemoved all run asynchronously on the dispatcher; this
                    // method does not wait for them and raises no unlock event.
                    DispatcherActionAsync.Invoke(async () =>
                    {
                        ConnectedDevices?.Remove(deviceItem.Key);

                        if (lockedDevices.TryRemove(deviceItem, out var instance))
                        {
                            instance.Dispose();
                        }

                        await deviceItem.DisposeAsync().ConfigureAwait(false);
                        DeviceRemoved.Raise(this, deviceItem);
                    });
                    return;
                }

                // An unknown key of the manager's own item type is still reported as removed.
                if (device is TDeviceItem item)
                {
                    DispatcherAction.Invoke(() => { DeviceRemoved.Raise(this, item); });
                }

                // Only Unknown-type removals go on to the fallback below.
                if (device.Type != Devices.DeviceType.Unknown)
                {
                    return;
                }

                // Picks the first stored key containing the unknown-serial marker; when the lookup
                // then fails or yields null, nothing more happens.
                var key = ConnectedDevices?.Keys.ToList().FirstOrDefault(i => i.Contains(Devices.DeviceDefinitions
                    .DeviceWithUnknownSerialNumber)) ?? string.Empty;
                if (ConnectedDevices?.TryGetValue(key, out var oldDevice) != true || oldDevice == null)
                {
                    return;
                }

                DispatcherAction.Invoke(() =>
                {
                    ConnectedDevices?.Remove(key);
                    // Skips the raise when DeviceRemoved was already raised for device above, so
                    // one removal is not reported twice.
                    if (device is not TDeviceItem)
                    {
                        DeviceRemoved.Raise(this, oldDevice);
                    }
                });
            }
        }

        private async Task CleanUpConnectedDevicesAsync()
        {
            // Iterates a copy and awaits each item's disposal in turn, before the collection is
            // cleared on the dispatcher.
            foreach (var connectedDevice in ConnectedDevices.ToList())
            {
                await connectedDevice.Value.DisposeAsync().ConfigureAwait(false);
            }
            lock (AddRemoveLock)
            {
                DispatcherAction.Invoke(() => ConnectedDevices.Clear());
            }
        }

        private void OnDeviceLocked(object sender, string eventArgs)
        {
            if (ConnectedDevices?.TryGetValue(eventArgs, out var device) != true)
            {
                return;
            }
            // The IsInUse setter notifies only on a real change, so a device this manager just
            // locked does not raise PropertyChanged twice.
            device.IsInUse = true;
            DeviceLocked.Raise(this, device);
        }

        private void OnDeviceUnlocked(object sender, string eventArgs)
        {
            if (ConnectedDevices?.TryGetValue(eventArgs, out var device) != true)
            {
                return;
            }

            device.IsInUse = false;
            DeviceReleased.Raise(this, device);
        }
    }
}
