/*
 * Start/Stop contract for a disposable notifier that raises LibUsbDotNet's own device args.
 */
using System;
using LibUsbDotNet.DeviceNotify;

namespace SolbeLor.UsbNotifier
{
    public interface IUsbNotifier : IDisposable
    {
        event EventHandler<LibUsbDotNet.DeviceNotify.DeviceNotifyEventArgs> DeviceNotify;

        void Start();
        void Stop();
    }
}
