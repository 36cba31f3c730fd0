namespace SolbeLor.BaseEngine.Engine;

/// <summary>
/// Status codes for device access and EEPROM operations; OK means success.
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
    OtherError
}
