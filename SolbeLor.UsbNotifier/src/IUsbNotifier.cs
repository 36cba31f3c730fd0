/*
 * Start and Stop control notifications, and the event carries LibUsbDotNet's own argument type.
 */
namespace SolbeLor.UsbNotifier;

public interface IUsbNotifier : IDisposable
{
    event EventHandler<LibUsbDotNet.DeviceNotify.DeviceNotifyEventArgs> DeviceNotify;

    void Start();
    void Stop();
}
