/*
 * Lists the result codes a device call can report, numbered by declaration order from 0 for OK up
 * to 17 for OtherError. The later members add no new values; each one aliases one of the first
 * eighteen, so a code written under either naming compares equal.
 */
namespace SolbeLor.BaseEngine.Engine;

/// <summary>
/// Because aliases share values, Enum.ToString on a status may print either name for the same code.
/// Inserting a primary member in the middle would renumber every later code, and its aliases move
/// with it.
/// </summary>
public enum DeviceStatus
{
    OK,
    InvalidHandle,
    DeviceNotFound,
    DeviceNotOpen,
    IOError,
    InsufficientResources,
    InvalidParameter,
    InvalidBaudRate,
    DeviceNotOpenedForErase,
    DeviceNotOpenedForWrite,
    FailedToWriteToDevice,
    EEPRomReadFailed,
    EEPRomWriteFailed,
    EEPRomEraseFailed,
    EEPRomNotAvailable,
    EEPRomNotProgrammed,
    InvalidArguments,
    OtherError,

    // The driver's names of the same codes (FtdiExtensions maps each FT_STATUS to its namesake).
    Ok = OK,
    FT_OK = OK,
    FT_INVALID_HANDLE = InvalidHandle,
    FT_DEVICE_NOT_FOUND = DeviceNotFound,
    FT_DEVICE_NOT_OPENED = DeviceNotOpen,
    FT_IO_ERROR = IOError,
    FT_INSUFFICIENT_RESOURCES = InsufficientResources,
    FT_INVALID_PARAMETER = InvalidParameter,
    FT_INVALID_BAUD_RATE = InvalidBaudRate,
    FT_DEVICE_NOT_OPENED_FOR_ERASE = DeviceNotOpenedForErase,
    FT_DEVICE_NOT_OPENED_FOR_WRITE = DeviceNotOpenedForWrite,
    FT_FAILED_TO_WRITE_DEVICE = FailedToWriteToDevice,
    FT_EEPROM_READ_FAILED = EEPRomReadFailed,
    FT_EEPROM_WRITE_FAILED = EEPRomWriteFailed,
    FT_EEPROM_ERASE_FAILED = EEPRomEraseFailed,
    FT_EEPROM_NOT_PRESENT = EEPRomNotAvailable,
    FT_EEPROM_NOT_PROGRAMMED = EEPRomNotProgrammed,
    FT_INVALID_ARGS = InvalidArguments,
    FT_OTHER_ERROR = OtherError
}
