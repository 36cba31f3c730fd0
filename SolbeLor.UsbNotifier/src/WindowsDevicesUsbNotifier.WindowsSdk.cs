/*
 * Reports USB device arrivals and removals for one vendor ID by watching Windows device interfaces
 * through a DeviceWatcher. Initialize creates a single static instance, starts its watcher, and
 * forwards the instance's private event to the static DeviceNotify event. Watcher callbacks funnel
 * into RaiseDeviceNotify. It drops events raised before initial enumeration completes, parses
 * vendor, product and serial from the interface ID, keeps only the vendor 0x156D, and adds a
 * hardware revision read through WmiUsbNotifier. ShutDown disposes the instance and clears it, so
 * Initialize can run again.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Logging;
using Windows.Devices.Enumeration;

#nullable enable

namespace SolbeLor.UsbNotifier;

public class WindowsDevicesUsbNotifier : MarshalByRefObject, IDisposable
{
    //  Notifier implementation based on the Windows.Devices.Enumeration.DeviceWatcher
    //  See:
    //      - https://learn.microsoft.com/en-us/uwp/api/Windows.Devices.Enumeration.DeviceWatcher
    //      - https://learn.microsoft.com/en-us/uwp/schemas/devices-and-others/devices-common-schema

    private static WindowsDevicesUsbNotifier? notifier;
    private DeviceWatcher? deviceWatcher;
    private bool enumerationComplete;

    private static readonly Regex IdRegex = new("USB#VID_(?<VID>[\\d\\w]{4})&PID_(?<PID>[\\w\\d]{4})");
    private static readonly Regex IdAndSerialNumberRegex = new(@"USB#VID_(?<VID>[\d\w]{4})&PID_(?<PID>[\w\d]{4})#(?<SerialNumber>[\w\d]{6,})#");

    public static event EventHandler<DeviceNotifyEventArgs>? DeviceNotify;
    private event EventHandler<DeviceNotifyEventArgs>? OnDeviceNotify;

    public static void Initialize()
    {
        // A second call does nothing while an instance exists, so handlers are never attached
        // twice.
        if (notifier is not null) return;

        try
        {
            notifier = new WindowsDevicesUsbNotifier();
            notifier.Start();
            notifier.OnDeviceNotify += (s, e) => DeviceNotify?.Invoke(s, e);
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, "Hardware", LogLevel.Critical,
                null, exp);
            // Clearing the static field after a failure lets a later Initialize try again.
            notifier = null;
        }
    }

    public static void ShutDown()
    {
        notifier?.Dispose();
        notifier = null;
    }


    public void Start()
    {
        enumerationComplete = false;
        // On build 10240 or later the query also matches the instance ID against the vendor
        // prefix; older builds watch every enabled interface and rely on the vendor check in
        // RaiseDeviceNotify.
        var deviceClassFilter = Environment.OSVersion.Version.Build >= 10240
            ? "System.Devices.DeviceInstanceId:~~\"USB\\VID_156D&\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True"
            : "System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";

        deviceWatcher = DeviceInformation.CreateWatcher(deviceClassFilter);
        deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
        deviceWatcher.Added += DeviceWatcher_Added;
        deviceWatcher.Updated += DeviceWatcher_Updated;
        deviceWatcher.Removed += DeviceWatcher_Removed;

        deviceWatcher.Start();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Setting the watcher to null at the end makes repeated Dispose calls return here without
        // touching a stopped watcher.
        if (!disposing || deviceWatcher is null) return;

        deviceWatcher.Stop();
        deviceWatcher.EnumerationCompleted -= DeviceWatcher_EnumerationCompleted;
        deviceWatcher.Added -= DeviceWatcher_Added;
        deviceWatcher.Updated -= DeviceWatcher_Updated;
        deviceWatcher.Removed -= DeviceWatcher_Removed;
        deviceWatcher = null;
    }

    /// <summary>
    /// The serial-number pattern is tried first because IdRegex would also match those IDs and lose
    /// the serial. For "USB#VID_156D&amp;PID_0001#ABC123#", the result is (5485, 1, "ABC123"). A
    /// serial under six characters falls through to IdRegex. An ID matching neither pattern yields
    /// (-1, -1, null).
    /// </summary>
    private static (int vendorId, int productId, string? serialNumber) ParseDeviceId(string id)
    {
        var m = IdAndSerialNumberRegex.Match(id);
        if (m.Success)
        {
            var vendorId = Convert.ToInt32(m.Groups["VID"].Value, 16);
            var productId = Convert.ToInt32(m.Groups["PID"].Value, 16);
            var serialNumber = m.Groups["SerialNumber"].Value;
            return (vendorId, productId, serialNumber);
        }

        m = IdRegex.Match(id);
        if (m.Success)
        {
            var vendorId = Convert.ToInt32(m.Groups["VID"].Value, 16);
            var productId = Convert.ToInt32(m.Groups["PID"].Value, 16);
            return (vendorId, productId, DeviceDefinitions.DeviceWithUnknownSerialNumber);
        }

        return (-1, -1, null);
    }


    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
    private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object args)
    {
        // Until this flag is set, RaiseDeviceNotify ignores every callback, so devices already
        // present at start are not reported.
        enumerationComplete = true;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
    private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
    {
        RaiseDeviceNotify(args.Id, args.Name, LibUsbDotNet.DeviceNotify.EventType.DeviceArrival);
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
    private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
    {
        // Updates carry no name and are reported as arrivals.
        RaiseDeviceNotify(args.Id, string.Empty, LibUsbDotNet.DeviceNotify.EventType.DeviceArrival);
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
    private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
    {
        RaiseDeviceNotify(args.Id, string.Empty, LibUsbDotNet.DeviceNotify.EventType.DeviceRemoveComplete);
    }

    private void RaiseDeviceNotify(string id, string name, LibUsbDotNet.DeviceNotify.EventType eventType)
    {
        if (!enumerationComplete) return;

        var (vendorId, productId, serialNumber) = ParseDeviceId(id);

        // This drops IDs that ParseDeviceId could not parse (-1) and devices from other vendors
        // reaching the watcher under the broader pre-10240 filter.
        if (vendorId != 0x156D) return;

        var hardwareRevision = WmiUsbNotifier.ReadHardwareRevision(vendorId, productId, serialNumber);

        OnDeviceNotify?.Invoke(this, new DeviceNotifyEventArgs(eventType, vendorId, productId, serialNumber, name,
            hardwareRevision));
    }

}
