/*
 * Wraps device discovery for the SCPI server. It scans for VNA devices, picks one either by serial
 * number or by an automatic USB search, and wraps it in a ScpiMidLayerDevice that is also recorded
 * in ConnectedDevices. The constructor subscribes handlers to the device manager's added and
 * removed events and re-raises them as the parameterless DeviceAdded and DeviceRemoved events.
 * Dispose unsubscribes those handlers. Automatic connection relies on SearchFreeUsbDevice, which
 * polls the scan until a USB device appears or the number of candidate devices stops changing.
 */
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using System.Threading;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.VectorNetworkAnalysis.MidLayer;
using SolbeLor.Tools.Common.Manager;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer
{
    using Enumerations = SolbeLor.BaseCommon.Enumerations;

    internal partial class ScpiMidLayer : MidLayerDeviceHandlingBase
    {
        /// <summary>
        /// Set on the first Dispose call so that the event handlers are removed only once.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Kept in fields so RemoveEvents can unsubscribe the same handler instances that AddEvents
        /// subscribed.
        /// </summary>
        private GlobalEventHandler<IVnaDevice> deviceAddedHandler = null!;
        private GlobalEventHandler<IVnaDevice> deviceRemovedHandler = null!;


        public event DeviceRemovedDelegate? DeviceRemoved;

        public event DeviceAddedDelegate? DeviceAdded;

        public delegate void DeviceRemovedDelegate();

        public delegate void DeviceAddedDelegate();

        /// <summary>
        /// Matches an entry when its value's text contains the serial anywhere. An entry with a
        /// null value, or whose ToString gives null, never matches.
        /// </summary>
        public static Func<KeyValuePair<string, IVnaDevice>, bool> CreateSearchForSerialPredicate(string serial)
        {
            return s => s.Value?.ToString()?.Contains(serial) ?? false;
        }
        public List<ScpiMidLayerDevice> ConnectedDevices { get; } = [];

        public ScpiMidLayer()
        {
            AddEvents();
        }

        /// <summary>
        /// Returns the first scanned device name that matches the serial, or null when none does.
        /// </summary>
        public string ScanForDevice(
            string serialNumber)
        {
            var devicesTuple
                = ScanForDevices(true);
            var splat
                = serialNumber.Split("-",
                    2);

            // A serial that contains a dash is compared against the start of the whole name, so
            // "AB-12" matches "AB-1234". A serial without a dash is compared against the part
            // after each name's first dash, so "12" also matches "AB-1234". A name without a dash
            // is compared whole.
            var deviceList
                = splat.Length > 1
                    ? devicesTuple.FirstOrDefault(s => s.StartsWith(serialNumber))
                    : devicesTuple.FirstOrDefault(s => s.Split("-", 2)
                        .Last()
                        .StartsWith(serialNumber));

            return deviceList;
        }

        public (string SerialNumber, IVnaDevice Device) ScanForVnaDevice(string serialNumber)
        {
            var deviceList
                = ScanForVnaDevices(true);

            var deviceListAsList = deviceList.ToList();


            Func<KeyValuePair<string, IVnaDevice>, bool> predicate = CreateSearchForSerialPredicate(serialNumber);


            var device = deviceListAsList
                .FirstOrDefault(predicate);

            // When nothing matches, FirstOrDefault yields a default pair, so both tuple items are
            // null.
            return (device.Key, device.Value);
        }

        /// <summary>
        /// Throws ArgumentException when the automatic search finds no device. Otherwise the new
        /// device is added to ConnectedDevices before it is returned.
        /// </summary>
        public ScpiMidLayerDevice Connect()
        {
            var serialNumber = SearchFreeUsbDevice();
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new ArgumentException(Properties.Resources.NoUsbDeviceFoundForAutoConnect);
            }

            return ToList(
                new ScpiMidLayerDevice(
                    serialNumber,
                    s => CreateHandler(
                        "ScpiServer",
                        s
                    ),
                    this
                ),
                ConnectedDevices
            );
        }

        public ScpiMidLayerDevice Connect(
            IMeasurementTaskHandler measurementTaskHandler)
        {
            return ToList(
                new ScpiMidLayerDevice(
                    measurementTaskHandler,
                    this
                ),
                ConnectedDevices
            );
        }

        /// <summary>
        /// Unlike in Connect, the handler factory passes on only the text after the last dash of
        /// the string it receives, so "AB-1234" becomes "1234".
        /// </summary>
        public ScpiMidLayerDevice ConnectWithSerialNumber(string serialNumber)
        {
            return ToList(
                new ScpiMidLayerDevice(
                    serialNumber,
                    s => CreateHandler(
                        "ScpiServer",
                        s.Split('-').Last()
                    ),
                    this
                ),
                ConnectedDevices
            );
        }

        /// <summary>
        /// Polls the scan, sleeping 100 ms after each pass, and returns as soon as the
        /// highest-ranked candidate is connected over USB.
        /// </summary>
        internal string SearchFreeUsbDevice()
        {
            // Lower values rank first. Devices with any other connection type are dropped from the
            // candidates.
            var customOrder = new Dictionary<Enumerations.DeviceConnectionType, int>
            {
                { Enumerations.DeviceConnectionType.Usb, 0 },
                { Enumerations.DeviceConnectionType.OpenSslPipeline, 1 },
                { Enumerations.DeviceConnectionType.CreonPipeline, 2 }
            };


            var previousCount = -1;
            var stableChecks = 0;
            const int maxStableChecks = 3;
            const int maxAttempts = 10;
            var matchedDevices = new List<KeyValuePair<string, IVnaDevice>>();

            // The loop ends after three consecutive passes that see the same count as the pass
            // before, or after ten passes. Because previousCount starts at -1, the first pass
            // never counts as stable: with counts 2, 2, 2, 2 and no USB device, the loop stops
            // after the fourth pass, about 400 ms in.
            for (int attempts = 0; stableChecks < maxStableChecks && attempts < maxAttempts; attempts++)
            {
                var priorityList = ScanForVnaDevices(false)
                    .Where(d => customOrder.ContainsKey(d.Value.Connection))
                    .OrderBy(d => customOrder[d.Value.Connection])
                    .ToList();

                var currentCount = priorityList.Count;

                if (currentCount > 0)
                {
                    var firstDevice = priorityList[0];
                    if (firstDevice.Value.Connection == Enumerations.DeviceConnectionType.Usb)
                    {
                        return firstDevice.Value.SerialNumber;
                    }
                }

                if (currentCount == previousCount) // same number of devices nothing changed yet
                {
                    stableChecks++;
                    // Copied into a local so the deferred log message shows this pass's value
                    // rather than a later one.
                    var logStableChecks = stableChecks;
                    Log.Write(
                        () => string.Format(Properties.Resources.StableDeviceCount, currentCount, logStableChecks,
                            maxStableChecks),
                        "Generic",
                        LogLevel.Info
                    );

                }
                else // number of device changed
                {
                    stableChecks = 0; // Reset, because we haven't seen a stable state yet
                    var logPreviousCount = previousCount;
                    Log.Write(
                        () => string.Format(Properties.Resources.DeviceCountChanged, logPreviousCount, currentCount),
                        "Generic",
                        LogLevel.Info
                    );
                }

                previousCount = currentCount; // update count to last pass
                // The candidates from the last pass decide the fallback result after the loop.
                matchedDevices = priorityList;
                Thread.Sleep(100); // wait
            }

            // Falls back to the key of the highest-ranked non-USB candidate from the final pass,
            // or null when that pass found none, which makes Connect throw.
            return matchedDevices.FirstOrDefault().Key;
        }


        /// <summary>
        /// Adds the item to the list when the list is not null and returns the item, so a device
        /// can be created and registered in one expression.
        /// </summary>
        private static T ToList<T>(
            T item,
            ICollection<T> list)
        {
            list?.Add(item);
            return item;
        }

        #region IDisposable Support

        protected override void Dispose(
            bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    RemoveEvents();
                }

                disposedValue = true;
            }
            // The base class is disposed on every call, including repeated ones.
            base.Dispose(disposing);
        }

        #endregion

        private void RemoveEvents()
        {
            DeviceManager.DeviceAdded.Remove(deviceAddedHandler);
            DeviceManager.DeviceRemoved.Remove(deviceRemovedHandler);
        }

        private void AddEvents()
        {
            // Both handlers ignore the event arguments, so subscribers learn only that a device
            // was added or removed, not which one.
            deviceAddedHandler = new GlobalEventHandler<IVnaDevice>(
                this,
                (_,
                    _) =>
                {
                    DeviceAdded?.Invoke();
                }
            );

            deviceRemovedHandler = new GlobalEventHandler<IVnaDevice>(
                this,
                (_,
                    _) =>
                {
                    DeviceRemoved?.Invoke();
                }
            );

            DeviceManager.DeviceAdded.Subscribe(deviceAddedHandler);
            DeviceManager.DeviceRemoved.Subscribe(deviceRemovedHandler);
        }
    }
}
