/*
 * Immutable payload of DeviceNotify: the event kind, the USB vendor and product ids, serial
 * number, device name and firmware version, each set once in the constructor. FirmwareVersion is
 * null for removals and for events from the LibUsbDotNet notifier, which both pass null.
 */
using System;
using LibUsbDotNet.DeviceNotify;

namespace SolbeLor.UsbNotifier
{
    public class DeviceNotifyEventArgs : EventArgs
    {
        public EventType EventType { get; }

        public Int32 VendorId { get; }

        public Int32 ProductId { get; }

        public String SerialNumber { get; }

        public String Name { get; }

        public Version FirmwareVersion { get; }

        public DeviceNotifyEventArgs(EventType eventType,
                                     Int32     vendorId,
                                     Int32     productId,
                                     String    serialNumber,
                                     String    name,
                                     Version   firmwareVersion)
        {
            EventType       = eventType;
            VendorId        = vendorId;
            ProductId       = productId;
            SerialNumber    = serialNumber;
            Name            = name;
            FirmwareVersion = firmwareVersion;
        }
    }
}
