using System;
using System.Threading.Tasks;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.MidLayer
{
    /// <summary>
    /// A class actualizes the interface. Provides device handling method. 
    /// </summary>
    public class MidLayerDeviceHandlingBase : IDisposable
    {
        /// <summary>
        /// Delegate for internal calibration callback.
        /// </summary>
        /// <param name="percentage">Calibration percentage (0-100).</param>
        public delegate void InternalCalibrationCallbackDelegate(double percentage);

        /// <summary>
        /// Occurs when internal calibration progress is updated.
        /// </summary>
        public event InternalCalibrationCallbackDelegate? InternalCalibrationUpdate;

        #region IDispose

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // This guard makes repeated Dispose calls do nothing, so DeviceManager is disposed
            // only once.
            if (!disposedValue)
            {
                // Managed objects are released only on an explicit Dispose call, never on the
                // finalizer path.
                if (disposing)
                {
                    // dispose managed state (managed objects)
                    DeviceManager.Dispose();
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Releses all resources.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Whether or not UnitTestMode is enabled.
        /// </summary>
        internal static bool EnableUnitTestMode { get; set; }
        /// <summary>
        /// Device manager.
        /// </summary>
        internal VnaDeviceManager DeviceManager { get; }
        /// <summary>
        /// Local internal calibration callback.
        /// </summary>
        internal Action<double>? LocalInternalCalibrationCallback { get; private set; }

        /// <summary>
        /// The devices of the accepted groups as "Type-SerialNumber" with the device.
        /// </summary>
        /// <param name="performSearchReconnect">True searches the connected devices again; false
        /// takes the devices found so far.</param>
        public IEnumerable<KeyValuePair<string, IVnaDevice>> ScanForVnaDevices(bool performSearchReconnect)
        {
            // The manager starts with an empty list, so nothing found yet means: search.
            var devices = performSearchReconnect || DeviceManager.ConnectedDevices is not { Count: > 0 }
                ? Task.Run(DeviceManager.SearchConnectedDevicesAsync).Result
                : DeviceManager.ConnectedDevices;

            return devices.Values
                          .Where(d => IsValidDeviceGroup(d.Hardware.Group))
                          .Select(d => new KeyValuePair<string, IVnaDevice>(d.ToString(), d))
                          .ToList();
        }

        /// <summary>
        /// The devices of the accepted groups as "Type-SerialNumber".
        /// </summary>
        public IEnumerable<string> ScanForDevices(bool performSearchReconnect) =>
            ScanForVnaDevices(performSearchReconnect).Select(d => d.Key);

        /// <summary>
        /// Opens the device with the serial number for the user. The progress of an internal
        /// calibration that runs on opening is reported through <see cref="InternalCalibrationUpdate"/>.
        /// </summary>
        /// <exception cref="ArgumentException">When no such device is connected.</exception>
        protected IMeasurementTaskHandler CreateHandler(string user, string serialNumber)
        {
            var device = ScanForVnaDevices(false)
                             .Select(d => d.Value)
                             .FirstOrDefault(d => d.SerialNumber == serialNumber)
                         ?? throw new ArgumentException(serialNumber, nameof(serialNumber));

            LocalInternalCalibrationCallback = percentage => InternalCalibrationUpdate?.Invoke(percentage);
            return device.Open(user, internalCalibrationStatusCallback: LocalInternalCalibrationCallback);
        }

        /// <summary>
        /// Validates if a device group should be processed.
        /// This method can be overridden by derived classes to filter devices.
        /// </summary>
        /// <param name="group">The device group to validate.</param>
        /// <returns>True if the device group should be processed, false otherwise.</returns>
        protected virtual bool IsValidDeviceGroup(DeviceGroup group)
        {
            // Only the three device families are accepted. Any other group is rejected unless a
            // derived class overrides this method.
            return group is DeviceGroup.Bode100 or
                   DeviceGroup.Bode500 or
                   DeviceGroup.Franeo;
        }

        /// <summary>
        /// The constructor is protected, so only derived classes can create an instance, and each
        /// one owns its own DeviceManager.
        /// </summary>
        protected MidLayerDeviceHandlingBase()
        {
#pragma warning disable IDE0028 // DO NOT simplify the lambda expression.
            // The explicit delegate types fix the argument types for the device manager
            // constructor. Both callbacks run the given work at once on the calling thread. The
            // Task returned by the second one is dropped and never awaited.
            DeviceManager = new(new Action<Action>(a => a()),
                                new Action<Func<Task>>(a => a()));
#pragma warning restore IDE0028
        }
    }
}
