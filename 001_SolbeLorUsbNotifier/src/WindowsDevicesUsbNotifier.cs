using System;
using System.Management;

namespace SolbeLor.UsbNotifier
{
    /// <summary>
    /// Holds no resources; Dispose only suppresses finalization.
    /// </summary>
    public class WindowsDevicesUsbNotifier : MarshalByRefObject, IDisposable
    {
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
