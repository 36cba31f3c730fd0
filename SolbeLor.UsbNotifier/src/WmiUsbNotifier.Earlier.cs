/*
 * Watches Windows Management Instrumentation for USB devices being attached and removed, and turns
 * each event into a DeviceNotifyEventArgs. The static Initialize keeps one shared instance, starts
 * its two watchers and relays the instance's OnDeviceNotify to the static DeviceNotify. ShutDown
 * disposes that instance and clears it, so Initialize can start again. Both watchers hand the
 * Dependent reference of a Win32_USBControllerDevice to ParseWmiId for vendor, product and serial,
 * and arrivals also query Win32_PnPEntity for a description and revision. ReadHardwareRevision
 * runs that lookup on its own for a device given by its ids.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using LibUsbDotNet.DeviceNotify;
using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.UsbNotifier
{
    public class WmiUsbNotifier : MarshalByRefObject, IDisposable
    {
        public static event EventHandler<DeviceNotifyEventArgs> DeviceNotify;

        /// <summary>
        /// The one shared instance; Initialize does nothing while it is set.
        /// </summary>
        private static WmiUsbNotifier notifier;

        private ManagementEventWatcher watcherAttach;
        private ManagementEventWatcher watcherDetach;

        /// <summary>
        /// Backing delegate for OnDeviceNotify; the handlers invoke it with the firing watcher as
        /// sender, and it stays null until Initialize subscribes.
        /// </summary>
        private EventHandler<DeviceNotifyEventArgs> deviceNotify;

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify
        {
            add    { deviceNotify += value; }
            remove { deviceNotify -= value; }
        }

        /// <summary>
        /// Returns null for the unknown-serial marker or when no PnP entity matches. Otherwise the
        /// last '_' piece of the first hardware id is read as a decimal integer, divided by 100 and
        /// kept to one decimal: a piece of 0112 gives 112, then 1.12, then "1.1" and version 1.1.
        /// With no hardware id the code is 1, and 0.01 formats as "0.0"; a non-numeric piece makes
        /// Convert throw.
        /// </summary>
        public static Version ReadHardwareRevision(Int32    vendorId,
                                                   Int32    productId,
                                                   String   serialNumber)
        {
            if (serialNumber == DeviceDefinitions.DeviceWithUnknownSerialNumber)
                return null;

            // The ids are written as four hex digits, so vendor 6699 becomes 1A2B, and the escaped
            // serial sits between % wildcards so it may match anywhere in DeviceID.
            var query = $"SELECT HardwareID FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_{vendorId:X4}&PID_{productId:X4}%{EscapeWql(serialNumber)}%'";

            using (var sObject = new ManagementObjectSearcher(query))
            {
                var firstObject = sObject.Get()
                                         .OfType<ManagementObject>()
                                         .FirstOrDefault();

                if (firstObject == null)
                    return null;

                var ids = firstObject.GetPropertyValue("HardwareID") as string[];

                var value = ids?.FirstOrDefault()
                               ?.Split('_')
                               .Last();

                var revision = (string.IsNullOrWhiteSpace(value) ? 1 : Convert.ToInt32(value)) / 100d;

                return new Version(String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", revision));
            }
        }

        /// <summary>
        /// Does nothing while an instance exists. The relay lambda is attached after Start and is
        /// never removed; ShutDown drops the instance that holds it.
        /// </summary>
        public static void Initialize()
        {
            if (notifier != null)
            {
                return;
            }

            notifier = new WmiUsbNotifier();
            notifier.Start();

            notifier.OnDeviceNotify += (s, e) =>
            {
                DeviceNotify?.Invoke(s, e);
            };
        }

        /// <summary>
        /// Disposing stops both watchers; with no instance this only leaves the field null.
        /// </summary>
        public static void ShutDown()
        {
            notifier?.Dispose();
            notifier = null;
        }

        /// <summary>
        /// WITHIN 3 makes WMI poll for created or deleted controller-device links every three
        /// seconds, so an event can lag by up to that much.
        /// </summary>
        public void Start()
        {
            watcherAttach = new ManagementEventWatcher();
            watcherAttach.EventArrived += ManagementEventWatcher_Attaching;
            watcherAttach.Query = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 3 WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
            watcherAttach.Start();

            watcherDetach = new ManagementEventWatcher();
            watcherDetach.EventArrived += ManagementEventWatcher_Detaching;
            watcherDetach.Query = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 3 WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
            watcherDetach.Start();

            // With their finalizers suppressed, the watchers are stopped and released only through
            // Dispose here.
            GC.SuppressFinalize(watcherAttach);
            GC.SuppressFinalize(watcherDetach);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops both watchers before disposing them, then nulls the fields, so a second call does
        /// nothing and any late event fails the handlers' sender check.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposing)
            {
                return;
            }

            watcherAttach?.Stop();
            watcherDetach?.Stop();

            watcherAttach?.Dispose();
            watcherDetach?.Dispose();

            watcherAttach = null;
            watcherDetach = null;
        }

        /// <summary>
        /// Doubles backslashes and puts a backslash before single quotes, so the value fits inside
        /// a quoted WQL string: O'B becomes O\'B. Null stays null and interpolates as empty text.
        /// </summary>
        private static String EscapeWql(String value)
        {
            return value?.Replace("\\", "\\\\")
                         .Replace("'", "\\'");
        }

        /// <summary>
        /// Takes the quoted DeviceID after the last '='. For example,
        /// USB\\VID_1A2B&amp;PID_3C4D\\ABC123 splits, with empty parts dropped, into vendor 6699,
        /// product 15437 and serial ABC123. Fewer than two segments throws, so the handlers pass it
        /// only ids with a vendor part.
        /// </summary>
        private static (Int32, Int32, String) ParseWmiId(String wmiId)
        {
            var result  = wmiId.Split('=')
                               .Last()
                               .Trim('"');
            var lines   = result.Split(new[]{'\\'}, StringSplitOptions.RemoveEmptyEntries);
            // A second segment without '&' has no devices[1] and throws, and both ids are parsed
            // as hex, so a non-hex tail throws too.
            var devices = lines[1].Split('&');

            var vendor  = Convert.ToInt32(devices[0].Split('_')
                                                    .Last(),
                                           16);

            var product = Convert.ToInt32(devices[1].Split('_')
                                                    .Last(),
                                           16);

            // The serial is the last segment, so an id with only two segments yields the VID/PID
            // segment as its serial.
            var serial  = lines.Last();
            return (vendor, product, serial);
        }

        /// <summary>
        /// Only events from the current attach watcher are used. The first matching PnP entity
        /// supplies the description and revision; with no match the name stays empty and the
        /// revision is 1.0.
        /// </summary>
        private void ManagementEventWatcher_Attaching(Object                  sender,
                                                      EventArrivedEventArgs   e)
        {
            if (sender != watcherAttach)
            {
                return;
            }

            if (!(e.NewEvent.Properties["TargetInstance"].Value is ManagementBaseObject properties))
            {
                return;
            }

            var dependentString         = properties.Properties["Dependent"]
                                                    .Value
                                                    .ToString();

            // A root hub or another dependent without vendor and product parts is no device to report.
            if (!dependentString.Contains("VID_"))
            {
                return;
            }

            var (vendorId, productId, serial) = ParseWmiId(dependentString);

            var revision = 1.0;
            var name     = String.Empty;

            var query    = $"SELECT DeviceID, HardwareID, Description FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_{vendorId:X4}&PID_{productId:X4}%{EscapeWql(serial)}%'";

            using (var sObject = new ManagementObjectSearcher(query))
            {
                var firstObject = sObject.Get()
                                         .OfType<ManagementObject>()
                                         .FirstOrDefault();

                if (firstObject != null)
                {
                    name = firstObject.GetPropertyValue("Description")
                                      .ToString();

                    var ids = firstObject.GetPropertyValue("HardwareID") as string[];

                    var value = ids?.FirstOrDefault()?.Split('_')
                                   .Last();

                    // Here an absent code means 100, so 1.0, and the "0.0#" format below keeps two
                    // decimals: 112 gives 1.12 and version 1.12, where ReadHardwareRevision gives
                    // 1.1.
                    revision = (String.IsNullOrWhiteSpace(value) ? 100 : Convert.ToInt32(value)) / 100.0;
                }
            }

            deviceNotify?.Invoke(watcherAttach,
                                 new DeviceNotifyEventArgs(EventType.DeviceArrival,
                                                           vendorId,
                                                           productId,
                                                           serial,
                                                           name,
                                                           new Version(String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0#}", revision))));

        }

        /// <summary>
        /// Removal makes no PnP lookup, so the event carries an empty name and no firmware version.
        /// </summary>
        private void ManagementEventWatcher_Detaching(Object                    sender,
                                                      EventArrivedEventArgs     e)
        {
            if (sender != watcherDetach)
            {
                return;
            }

            if (!(e.NewEvent.Properties["TargetInstance"].Value is ManagementBaseObject properties))
            {
                return;
            }

            var dependentString               = properties.Properties["Dependent"]
                                                          .Value
                                                          .ToString();

            // A root hub or another dependent without vendor and product parts is no device to report.
            if (!dependentString.Contains("VID_"))
            {
                return;
            }

            var (vendorId, productId, serial) = ParseWmiId(dependentString);

            deviceNotify?.Invoke(watcherDetach,
                                 new DeviceNotifyEventArgs(EventType.DeviceRemoveComplete,
                                                           vendorId,
                                                           productId,
                                                           serial,
                                                           String.Empty,
                                                           null));
        }
    }
}
