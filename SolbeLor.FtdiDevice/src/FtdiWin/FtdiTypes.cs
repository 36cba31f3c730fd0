namespace SolbeLor.FtdiDevice.FtdiWin;

/// <summary>
/// Result of a driver call (FT_STATUS of the D2XX driver, same numbers).
/// </summary>
internal enum FT_STATUS
{
    FT_OK = 0,
    FT_INVALID_HANDLE,
    FT_DEVICE_NOT_FOUND,
    FT_DEVICE_NOT_OPENED,
    FT_IO_ERROR,
    FT_INSUFFICIENT_RESOURCES,
    FT_INVALID_PARAMETER,
    FT_INVALID_BAUD_RATE,
    FT_DEVICE_NOT_OPENED_FOR_ERASE,
    FT_DEVICE_NOT_OPENED_FOR_WRITE,
    FT_FAILED_TO_WRITE_DEVICE,
    FT_EEPROM_READ_FAILED,
    FT_EEPROM_WRITE_FAILED,
    FT_EEPROM_ERASE_FAILED,
    FT_EEPROM_NOT_PRESENT,
    FT_EEPROM_NOT_PROGRAMMED,
    FT_INVALID_ARGS,
    FT_OTHER_ERROR
}

/// <summary>
/// Chip type the driver reports for a device.
/// </summary>
internal enum FT_DEVICE : uint
{
    FT_DEVICE_BM = 0,
    FT_DEVICE_AM,
    FT_DEVICE_100AX,
    FT_DEVICE_UNKNOWN,
    FT_DEVICE_2232,
    FT_DEVICE_232R,
    FT_DEVICE_2232H,
    FT_DEVICE_4232H,
    FT_DEVICE_232H
}

/// <summary>
/// One entry of the driver's device list; the fields are filled by reference.
/// </summary>
internal class FT_DEVICE_INFO_NODE
{
    public uint Flags;
    public FT_DEVICE Type;
    public uint ID;
    public uint LocId;
    public string SerialNumber = string.Empty;
    public string Description = string.Empty;
    public nint ftHandle;
}

/// <summary>
/// A request the driver wrapper refuses before calling the driver.
/// </summary>
public class FT_EXCEPTION(string message) : Exception(message);

internal enum FT_DATA_BITS : byte
{
    FT_BITS_7 = 7,
    FT_BITS_8 = 8
}

internal enum FT_STOP_BITS : byte
{
    FT_STOP_BITS_1 = 0,
    FT_STOP_BITS_2 = 2
}

internal enum FT_PARITY : byte
{
    FT_PARITY_NONE = 0,
    FT_PARITY_ODD,
    FT_PARITY_EVEN,
    FT_PARITY_MARK,
    FT_PARITY_SPACE
}

internal enum FT_FLOW_CONTROL : ushort
{
    FT_FLOW_NONE = 0x0000,
    FT_FLOW_RTS_CTS = 0x0100,
    FT_FLOW_DTR_DSR = 0x0200,
    FT_FLOW_XON_XOFF = 0x0400
}

internal enum FT_BIT_MODES : byte
{
    FT_BIT_MODE_RESET = 0x00,
    FT_BIT_MODE_ASYNC_BB = 0x01,
    FT_BIT_MODE_MPSSE = 0x02,
    FT_BIT_MODE_SYNC_BB = 0x04
}
