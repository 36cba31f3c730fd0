// Stand-in for LibUsbDotNet (not served): only the members the code calls. It has no USB transfer
// backend: AllDevices lists the USB devices the kernel shows under /sys/bus/usb/devices, none of them
// can be opened (Open returns false, Device is null), so with no device present nothing is enumerated.
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>An opened USB device. No instance exists in this stand-in, since no device can be opened.</summary>
    public abstract class UsbDevice
    {
        private const string DevicesFolder = "/sys/bus/usb/devices";

        /// <summary>The USB devices the kernel lists, read anew on every call.</summary>
        public static IReadOnlyList<UsbRegistry> AllDevices =>
            Directory.Exists(DevicesFolder)
                ? Directory.GetDirectories(DevicesFolder).Where(d => File.Exists(Path.Combine(d, "idVendor"))).Select(UsbRegistry.FromSysfs).ToList()
                : [];

        public static string LastErrorString { get; protected set; } = string.Empty;

        public static int LastErrorNumber { get; protected set; }

        public abstract bool IsOpen { get; }

        public abstract string DevicePath { get; }

        public abstract UsbDeviceInfo Info { get; }

        public abstract UsbRegistry UsbRegistryInfo { get; }

        public abstract IReadOnlyList<UsbConfigInfo> Configs { get; }

        /// <summary>Releases the library; nothing is held here.</summary>
        public static void Exit()
        {
        }

        public abstract bool Close();

        public abstract bool ControlTransfer(ref UsbSetupPacket setupPacket, object buffer, int bufferLength, out int lengthTransferred);

        public abstract UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpointId);

        public abstract UsbEndpointReader OpenEndpointReader(ReadEndpointID endpointId, int readBufferSize);
    }

    /// <summary>A device that is opened as a whole and whose configuration and interfaces are chosen.</summary>
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);

        bool ClaimInterface(int interfaceId);

        bool ReleaseInterface(int interfaceId);
    }

    public class UsbException(string message) : Exception(message);
}

namespace LibUsbDotNet.Main
{
    /// <summary>One device as the system lists it, before it is opened.</summary>
    public class UsbRegistry
    {
        public int Vid { get; init; }

        public int Pid { get; init; }

        /// <summary>The release number, BCD digits read as a decimal number (0201 is 201).</summary>
        public int Rev { get; init; }

        public string Name { get; init; } = string.Empty;

        /// <summary>Properties of the device; DeviceID holds its serial number.</summary>
        public Dictionary<string, object> DeviceProperties { get; } = new();

        /// <summary>The opened device, or null when it cannot be opened.</summary>
        public UsbDevice? Device => Open(out var device) ? device : null;

        /// <summary>Always false: this stand-in cannot open a device.</summary>
        public virtual bool Open(out UsbDevice? usbDevice)
        {
            usbDevice = null;
            return false;
        }

        internal static UsbRegistry FromSysfs(string folder)
        {
            string Read(string name) => File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)).Trim() : string.Empty;
            var registry = new UsbRegistry
            {
                Vid = Convert.ToInt32(Read("idVendor"), 16),
                Pid = Convert.ToInt32(Read("idProduct"), 16),
                Rev = int.TryParse(Read("bcdDevice"), out var rev) ? rev : 0,
                Name = Read("product"),
            };
            if (Read("serial") is { Length: > 0 } serial)
            {
                registry.DeviceProperties["DeviceID"] = serial;
            }

            return registry;
        }
    }

    public class UsbDeviceInfo
    {
        public string SerialString { get; init; } = string.Empty;

        public UsbDeviceDescriptor Descriptor { get; init; } = new();
    }

    public class UsbDeviceDescriptor
    {
        public ushort VendorID { get; init; }

        public ushort ProductID { get; init; }
    }

    public class UsbConfigInfo
    {
        public string ConfigString { get; init; } = string.Empty;
    }

    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;
        public short Length;
    }

    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01,
        Ep02 = 0x02,
    }

    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
        Ep02 = 0x82,
    }

    public enum ErrorCode
    {
        Success = 0,
        IoTimedOut = -7,
    }

    public abstract class UsbEndpointBase : IDisposable
    {
        public abstract UsbDevice Device { get; }

        public bool IsDisposed { get; private set; }

        public virtual void Dispose() => IsDisposed = true;
    }

    public abstract class UsbEndpointWriter : UsbEndpointBase
    {
        public abstract ErrorCode Write(byte[] buffer, int timeout, out int transferLength);
    }

    public abstract class UsbEndpointReader : UsbEndpointBase
    {
        public abstract ErrorCode Read(byte[] buffer, int timeout, out int transferLength);

        public abstract ErrorCode Transfer(IntPtr buffer, int offset, int length, int timeout, out int transferLength);
    }
}

namespace LibUsbDotNet.WinUsb
{
    /// <summary>A device listed by the Windows WinUSB driver; DeviceID is its instance path.</summary>
    public class WinUsbRegistry : Main.UsbRegistry
    {
        public string DeviceID { get; init; } = string.Empty;
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType
    {
        DeviceArrival,
        DeviceRemovePending,
        DeviceRemoveComplete,
    }

    public enum DeviceType
    {
        DeviceInterface,
        Port,
        Volume,
    }

    /// <summary>The USB device an event is about.</summary>
    public class UsbDeviceNotifyInfo
    {
        public int IdVendor { get; init; }

        public int IdProduct { get; init; }

        public string SerialNumber { get; init; } = string.Empty;

        public string Name { get; init; } = string.Empty;
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public EventType EventType { get; init; }

        public DeviceType DeviceType { get; init; }

        public UsbDeviceNotifyInfo? Device { get; init; }
    }

    public interface IDeviceNotifier
    {
        bool Enabled { get; set; }

        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }
}

namespace LibUsbDotNet.DeviceNotify.Linux
{
    /// <summary>
    /// Notifier of USB arrivals and removals on Linux. This stand-in starts when enabled and reports
    /// nothing: the engines learn of devices by enumerating them.
    /// </summary>
    public class LinuxDeviceNotifier : IDeviceNotifier
    {
        public bool Enabled { get; set; }

        public event EventHandler<DeviceNotifyEventArgs>? OnDeviceNotify
        {
            add { }
            remove { }
        }
    }
}
