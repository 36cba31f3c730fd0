/*
 * Immutable event data for one USB device notification: event type, vendor and product
 * identifiers, serial number, name and an optional firmware version, all set at construction.
 */
using LibUsbDotNet.DeviceNotify;

namespace SolbeLor.UsbNotifier;

public class DeviceNotifyEventArgs(EventType eventType, int vendorId, int productId, string serialNumber, string name, Version? firmwareVersion) : EventArgs
{
    public EventType EventType { get; } = eventType;

    public int VendorId { get; } = vendorId;

    public int ProductId { get; } = productId;

    public string SerialNumber { get; } = serialNumber;

    public string Name { get; } = name;

    public Version? FirmwareVersion { get; } = firmwareVersion;
}
