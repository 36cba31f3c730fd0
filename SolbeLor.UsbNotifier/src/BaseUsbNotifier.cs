/*
 * Exposes a single static DeviceNotify event, but on Windows picks the notifier by build number.
 * Builds from 17763 use WindowsDevicesUsbNotifier, whose entry points hand on to the WMI notifier;
 * older builds use the WMI notifier directly after a guest check. Other platforms enable a
 * LibUsbDotNet Linux notifier and convert its events. Cleanup tests the same 17763 threshold, so
 * it shuts down the notifier that Initialize started.
 */
using System.Runtime.InteropServices;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.DeviceNotify.Linux;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.ResourceLibrary;

namespace SolbeLor.UsbNotifier;

public static class BaseUsbNotifier
{
    private static IDeviceNotifier? usbDeviceNotifier;

    public static event EventHandler<DeviceNotifyEventArgs>? DeviceNotify;

    public static void Initialize()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (Environment.OSVersion.Version.Build >= 17763)
            {
                // This branch has neither the guest check nor a try/catch, so an exception from
                // starting the watchers reaches the caller, and guest accounts are not skipped.
                WindowsDevicesUsbNotifier.Initialize();
                WindowsDevicesUsbNotifier.DeviceNotify += UsbNotifier_DeviceNotify;
            }
            else
            {
                // On older builds a guest account gets no notifier; the method logs and returns.
                if (System.Security.Principal.WindowsIdentity.GetCurrent().IsGuest)
                {
                    Log.Write(() => "WmiUsbNotifier: IsGuest", "Engine", LogLevel.Info);
                    return;
                }

                Log.Write(() => "WmiUsbNotifier.Initialize", "Engine", LogLevel.Debug);

                try
                {

                    WmiUsbNotifier.Initialize();
                    WmiUsbNotifier.DeviceNotify += UsbNotifier_DeviceNotify;
                }
                catch (Exception e)
                {
                    // Failures here are logged and swallowed, which leaves DeviceNotify silent.
                    Log.Write(() => Exceptions.UnhandledException, "Engine", LogLevel.Error, exception: e);
                }
            }
        }
        else
        {
            Log.Write(() => "usbDeviceNotifier [Unix/MacOSX]", "Engine", LogLevel.Debug);

            usbDeviceNotifier = new LinuxDeviceNotifier
            {
                Enabled = true
            };
            usbDeviceNotifier.OnDeviceNotify += DeviceNotifier_OnDeviceNotify;
        }
    }

    public static void Cleanup()
    {
        if (Environment.OSVersion.Version.Build >= 17_763)
        {
            WindowsDevicesUsbNotifier.DeviceNotify -= UsbNotifier_DeviceNotify;
            WindowsDevicesUsbNotifier.ShutDown();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            WmiUsbNotifier.DeviceNotify -= UsbNotifier_DeviceNotify;
            WmiUsbNotifier.ShutDown();
        }

        if (usbDeviceNotifier != null)
        {
            usbDeviceNotifier.Enabled = false;
        }
    }

    /// <summary>
    /// Events without a device are only logged; the rest become this namespace's args with a null
    /// firmware version.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static void DeviceNotifier_OnDeviceNotify(object? sender, LibUsbDotNet.DeviceNotify.DeviceNotifyEventArgs e)
    {
        if (e.Device != null)
        {
            DeviceNotify?.Invoke(sender, new DeviceNotifyEventArgs(e.EventType, e.Device.IdVendor, e.Device.IdProduct, e.Device.SerialNumber, e.Device.Name, null));
        }
        else
        {
            Log.Write(() => $"{e.EventType}: {e.DeviceType}", "Hardware", LogLevel.Debug);
        }
    }

    /// <summary>
    /// Relays the Windows notifier's events unchanged.
    /// </summary>
    private static void UsbNotifier_DeviceNotify(object? sender, DeviceNotifyEventArgs e) => DeviceNotify?.Invoke(sender, e);
}
