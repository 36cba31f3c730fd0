/*
 * Publishes one static DeviceNotify event for USB arrivals and removals on any platform. On
 * Windows, Initialize starts the WMI notifier for any non-guest account and relays its static
 * event unchanged. On every other platform it enables a LibUsbDotNet Linux notifier and converts
 * each of its events into this namespace's args type. Cleanup undoes the branch taken: on Windows
 * it detaches the relay and shuts the WMI notifier down, and it disables the other notifier if one
 * was made.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.DeviceNotify.Linux;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.ResourceLibrary;

namespace SolbeLor.UsbNotifier
{
    public static class BaseUsbNotifier
    {
        /// <summary>
        /// Set only on the non-Windows branch and null on Windows, which is how Cleanup knows
        /// whether there is a notifier to disable.
        /// </summary>
        private static IDeviceNotifier                     usbDeviceNotifier;

        /// <summary>
        /// Device notification
        /// </summary>
        public static event EventHandler<DeviceNotifyEventArgs> DeviceNotify;

        /// <summary>
        /// Initialize device notifier
        /// </summary>
        public static void Initialize()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (!WindowsIdentity.GetCurrent()
                                    .IsGuest)
                {
                    Log.Write(() => "WmiUsbNotifier.Initialize", "Engine", LogLevel.Information);
                    try
                    {
                        WmiUsbNotifier.Initialize();
                        // WmiUsbNotifier.Initialize returns early when already running, but this
                        // subscription still runs, so each further Initialize adds one more relay
                        // and each event is raised that many times.
                        WmiUsbNotifier.DeviceNotify += UsbNotifier_DeviceNotify;
                    }
                    catch (Exception ex)
                    {
                        // A failure in starting the WMI watchers is logged, not thrown, so the
                        // caller goes on with no notifications.
                        Log.Write(() => Exceptions.UnhandledException, "Engine", LogLevel.Error, null, ex);
                    }
                }
                else
                {
                    Log.Write(() => "WmiUsbNotifier: IsGuest", "Engine", LogLevel.Warning);
                    return;
                }
            }
            else
            {
                Log.Write(() => "usbDeviceNotifier [Unix/MacOSX]", "Engine", LogLevel.Information);
                usbDeviceNotifier = new LinuxDeviceNotifier { Enabled = true };
                usbDeviceNotifier.OnDeviceNotify += DeviceNotifier_OnDeviceNotify;
            }
        }

        /// <summary>
        /// Application to shutdown device notifier
        /// </summary>
        public static void Cleanup()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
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
        /// Converts a LibUsbDotNet event; the parameter type is spelled out because the short name
        /// here means this namespace's args type. An event with a device copies its vendor,
        /// product, serial and name and carries no firmware version; one without a device is only
        /// logged with its event and device type.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        internal static void DeviceNotifier_OnDeviceNotify(object                                           sender,
                                                           LibUsbDotNet.DeviceNotify.DeviceNotifyEventArgs  e)
        {
            if (e.Device != null)
            {
                BaseUsbNotifier.DeviceNotify?.Invoke(sender,
                                                     new DeviceNotifyEventArgs(e.EventType,
                                                                               e.Device.IdVendor,
                                                                               e.Device.IdProduct,
                                                                               e.Device.SerialNumber,
                                                                               e.Device.Name,
                                                                               null));
                return;
            }
            Log.Write(() => $"{e.EventType}: {e.DeviceType}",
                      "Hardware",
                      LogLevel.Information);
        }

        /// <summary>
        /// Relays the WMI notifier's events with the same sender and args.
        /// </summary>
        static void UsbNotifier_DeviceNotify(Object                       sender,
                                             DeviceNotifyEventArgs e)
        {
            BaseUsbNotifier.DeviceNotify?.Invoke(sender,
                                                 e);
        }
    }
}
