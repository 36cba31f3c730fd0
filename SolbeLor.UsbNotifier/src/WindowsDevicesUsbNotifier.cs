using System;
using System.Management;

namespace SolbeLor.UsbNotifier
{
    /// <summary>
    /// Holds no resources; Dispose only suppresses finalization.
    /// The Windows.Devices watcher (WindowsDevicesUsbNotifier.WindowsSdk.cs) needs the Windows SDK, which this
    /// build has not; its static entry points hand on to the WMI notifier, which reports the same
    /// arrivals and removals.
    /// </summary>
    public class WindowsDevicesUsbNotifier : MarshalByRefObject, IDisposable
    {
        public static event EventHandler<DeviceNotifyEventArgs> DeviceNotify
        {
            add => WmiUsbNotifier.DeviceNotify += value;
            remove => WmiUsbNotifier.DeviceNotify -= value;
        }

        public static void Initialize() => WmiUsbNotifier.Initialize();

        public static void ShutDown() => WmiUsbNotifier.ShutDown();

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
        }
    }
}
