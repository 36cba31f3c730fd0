/*
 * Detects USB attach and detach through two WMI event watchers and reports each device by vendor
 * id, product id and serial number, adding a description and revision on arrival. Initialize keeps
 * a single shared instance, starts it and forwards its instance-level OnDeviceNotify to the static
 * DeviceNotify; ShutDown disposes and forgets that instance. Each watcher handler parses the
 * Dependent id of the created or deleted Win32_USBControllerDevice with ParseWmiId before raising.
 * ReadHardwareRevision is a separate lookup of the same revision for callers that already know a
 * device's ids.
 */
using System.ComponentModel;
using System.Globalization;
using System.Management;
using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.UsbNotifier;

public class WmiUsbNotifier : MarshalByRefObject, IDisposable
{

    /// <summary>
    /// Shared instance; while it is non-null, Initialize returns at once.
    /// </summary>
    private static WmiUsbNotifier? notifier;
    private ManagementEventWatcher? watcherAttach;
    private ManagementEventWatcher? watcherDetach;
    private EventHandler<DeviceNotifyEventArgs>? deviceNotify;

    public static event EventHandler<DeviceNotifyEventArgs>? DeviceNotify;
    public event EventHandler<DeviceNotifyEventArgs>? OnDeviceNotify
    {
        add => deviceNotify += value;
        remove => deviceNotify -= value;
    }

    /// <summary>
    /// Returns null for the unknown-serial marker or an unmatched device. A null serial is escaped
    /// to empty text, so the pattern ends in '%%' and matches any serial of that vendor and
    /// product.
    /// </summary>
    public static Version? ReadHardwareRevision(int vendorId, int productId, string? serialNumber)
    {
        if (serialNumber == DeviceDefinitions.DeviceWithUnknownSerialNumber)
            return null;

        const string idPropertyName = "HardwareID";
        var query = $"SELECT {idPropertyName} FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_{vendorId:X4}&PID_{productId:X4}%{EscapeWql(serialNumber)}%'";
        using var searcher = new ManagementObjectSearcher(query);
        var collection = searcher.Get();

        var pnpDevicePropertyObject =
            collection.OfType<ManagementObject>().FirstOrDefault();

        if (pnpDevicePropertyObject is null)
            return null;

        // Get revision (BCD coded device version number)
        var hardwareId = pnpDevicePropertyObject.GetPropertyValue(idPropertyName) as string[];
        var bcdCodedVersionString = hardwareId?.FirstOrDefault()?.Split('_').Last();
        // A missing revision code counts as 1, giving 0.01, which the one-decimal format below
        // turns into "0.0"; a code of 0110 gives 110, then 1.1 and version 1.1.
        var revisionCode = string.IsNullOrWhiteSpace(bcdCodedVersionString)
            ? 1
            : Convert.ToInt32(bcdCodedVersionString);

        var revision = revisionCode / 100.0;
        return new Version(string.Format(CultureInfo.InvariantCulture, "{0:0.0}", revision));
    }

    /// <summary>
    /// Turns null into empty text, doubles backslashes and escapes single quotes with a backslash,
    /// so the serial cannot close the quoted LIKE pattern.
    /// </summary>
    private static string EscapeWql(string? value)
    {
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
    }

    public static void Initialize()
    {
        // A second call while running keeps the existing instance and its single forwarder.
        if (notifier is not null) return;
        notifier = new WmiUsbNotifier();
        notifier.Start();
        notifier.OnDeviceNotify += (s, e) => DeviceNotify?.Invoke(s, e);
    }

    public static void ShutDown()
    {
        notifier?.Dispose();
        notifier = null;
    }

    public void Start()
    {
        // https://stackoverflow.com/questions/2731093/get-device-path-of-all-removable-drives-using-wmi-and-c-sharp
        // https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/win32-usbcontrollerdevice?redirectedfrom=MSDN

        watcherAttach = new ManagementEventWatcher();
        watcherAttach.EventArrived += ManagementEventWatcher_Attaching;
        // WITHIN 3 sets a three-second polling interval for the creation and deletion events.
        watcherAttach.Query = new WqlEventQuery(@"SELECT * FROM __InstanceCreationEvent " +
                                                @"WITHIN 3 " +
                                                @"WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
        watcherAttach.Start();

        watcherDetach = new ManagementEventWatcher();
        watcherDetach.EventArrived += ManagementEventWatcher_Detaching;
        watcherDetach.Query = new WqlEventQuery(@"SELECT * FROM __InstanceDeletionEvent " +
                                                @"WITHIN 3 " +
                                                @"WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
        watcherDetach.Start();

        // The watchers' finalizers are suppressed, so only Dispose stops and frees them.
        GC.SuppressFinalize(watcherAttach);
        GC.SuppressFinalize(watcherDetach);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;
        
        // The watchers are stopped before disposal and the fields then cleared, so a repeat
        // Dispose does nothing and any later event fails the sender check.
        watcherAttach?.Stop();
        watcherDetach?.Stop();

        watcherAttach?.Dispose();
        watcherDetach?.Dispose();
        watcherAttach = null;
        watcherDetach = null;
    }


    /// <summary>
    /// Example: a Dependent ending DeviceID="USB\\VID_1234&amp;PID_00AB\\SN0001" gives (4660, 171,
    /// "SN0001"). The doubled backslashes leave empty pieces, which the split removes. Throws when
    /// there are fewer than two '\' or '&amp;' parts, so the handlers pass it only ids with a vendor
    /// part.
    /// </summary>
    private static (int vendorId, int productId, string serialNumber) ParseWmiId(string wmiId)
    {
        var deviceId = wmiId.Split('=').Last().Trim('\"');
        var chunks = deviceId.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);
        // Without an '&' in the second segment, subChunks[1] throws, and non-hex text makes the
        // base-16 conversion throw.
        var subChunks = chunks[1].Split('&');
        var vendorId = Convert.ToInt32(subChunks[0].Split('_').Last(), 16);
        var productId = Convert.ToInt32(subChunks[1].Split('_').Last(), 16);
        // With just two segments, the serial is the VID/PID segment itself.
        var serialNumber = chunks.Last();

        return (vendorId, productId, serialNumber);
    }

    private void ManagementEventWatcher_Attaching(object? sender, EventArrivedEventArgs e)
    {
        // Ignores events from any watcher other than the current one.
        if (sender != watcherAttach) return;
        if (e.NewEvent.Properties["TargetInstance"].Value is not ManagementBaseObject idBaseObject) return;

        var wmiId = idBaseObject.Properties["Dependent"].Value.ToString();
        // A root hub or another dependent without vendor and product parts is no device to report.
        if (!wmiId.Contains("VID_")) return;
        var (vendorId, productId, serialNumber) = ParseWmiId(wmiId);

        // Defaults used when no PnP entity matches: version 1.0 and an empty name.
        var bcdCodedVersion = 1.0;
        var name = string.Empty;
        var searchQuery = $"SELECT DeviceID, HardwareID, Description FROM " +
                          $"Win32_PnPEntity WHERE " +
                          $"DeviceID LIKE '%VID_{vendorId:X4}&PID_{productId:X4}%{EscapeWql(serialNumber)}%'";

        using var searcher = new ManagementObjectSearcher(searchQuery);
        var collection = searcher.Get();
        // Only the first match is read before the break. An absent code here means 100, so 1.0,
        // and the "0.0#" format keeps two decimals: 112 gives 1.12 and version 1.12.
        foreach (var pnpDevicePropertyObject in collection)
        {
            name = pnpDevicePropertyObject.GetPropertyValue("Description").ToString()!;
            var hardwareId = pnpDevicePropertyObject.GetPropertyValue("HardwareID") as string[];
            var bcdCodedVersionString = hardwareId?.FirstOrDefault()?.Split('_').Last();
            var revisionCode = string.IsNullOrWhiteSpace(bcdCodedVersionString)
                ? 100
                : Convert.ToInt32(bcdCodedVersionString);

            bcdCodedVersion = revisionCode / 100.0;

            break;
        }

        deviceNotify?.Invoke(watcherAttach, new DeviceNotifyEventArgs(LibUsbDotNet.DeviceNotify.EventType.DeviceArrival,
            vendorId, productId, serialNumber, name,
            new Version(string.Format(CultureInfo.InvariantCulture, "{0:0.0#}", bcdCodedVersion))));
    }

    /// <summary>
    /// Removal reports only the parsed ids, with an empty name and no version, because no PnP
    /// lookup is made.
    /// </summary>
    private void ManagementEventWatcher_Detaching(object? sender, EventArrivedEventArgs e)
    {
        if (sender != watcherDetach) return;
        if (e.NewEvent.Properties["TargetInstance"].Value is not ManagementBaseObject idBaseObject) return;

        var wmiId = idBaseObject.Properties["Dependent"].Value.ToString();
        // A root hub or another dependent without vendor and product parts is no device to report.
        if (!wmiId.Contains("VID_")) return;
        var (vendorId, productId, serialNumber) = ParseWmiId(wmiId);

        deviceNotify?.Invoke(watcherDetach,
            new DeviceNotifyEventArgs(LibUsbDotNet.DeviceNotify.EventType.DeviceRemoveComplete,
                vendorId, productId, serialNumber, string.Empty, null));

    }
}
