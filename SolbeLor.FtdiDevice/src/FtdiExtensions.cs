/*
 * Converts FTDI driver status codes into the engine's DeviceStatus values and offers boolean
 * success checks on raw codes. ToDeviceStatus maps each listed code to the member with the same
 * name. IsNotOk is defined through IsOk, so FT_OK is the single success value.
 */
using System;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.FtdiDevice.FtdiWin;

namespace SolbeLor.FtdiDevice;

internal static class FtdiExtensions {
    /// <summary>
    /// Mapping goes by name through explicit cases rather than a numeric cast, so the result does
    /// not depend on the two enums sharing values; for example, FT_IO_ERROR returns
    /// DeviceStatus.FT_IO_ERROR.
    /// </summary>
    internal static DeviceStatus ToDeviceStatus(this FT_STATUS status) {
        switch (status) {
            case FT_STATUS.FT_OK:
                return DeviceStatus.FT_OK;

            case FT_STATUS.FT_INVALID_HANDLE:
                return DeviceStatus.FT_INVALID_HANDLE;

            case FT_STATUS.FT_DEVICE_NOT_FOUND:
                return DeviceStatus.FT_DEVICE_NOT_FOUND;

            case FT_STATUS.FT_DEVICE_NOT_OPENED:
                return DeviceStatus.FT_DEVICE_NOT_OPENED;

            case FT_STATUS.FT_IO_ERROR:
                return DeviceStatus.FT_IO_ERROR;

            case FT_STATUS.FT_INSUFFICIENT_RESOURCES:
                return DeviceStatus.FT_INSUFFICIENT_RESOURCES;

            case FT_STATUS.FT_INVALID_PARAMETER:
                return DeviceStatus.FT_INVALID_PARAMETER;

            case FT_STATUS.FT_INVALID_BAUD_RATE:
                return DeviceStatus.FT_INVALID_BAUD_RATE;

            case FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_ERASE:
                return DeviceStatus.FT_DEVICE_NOT_OPENED_FOR_ERASE;

            case FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_WRITE:
                return DeviceStatus.FT_DEVICE_NOT_OPENED_FOR_WRITE;

            case FT_STATUS.FT_FAILED_TO_WRITE_DEVICE:
                return DeviceStatus.FT_FAILED_TO_WRITE_DEVICE;

            case FT_STATUS.FT_EEPROM_READ_FAILED:
                return DeviceStatus.FT_EEPROM_READ_FAILED;

            case FT_STATUS.FT_EEPROM_WRITE_FAILED:
                return DeviceStatus.FT_EEPROM_WRITE_FAILED;

            case FT_STATUS.FT_EEPROM_ERASE_FAILED:
                return DeviceStatus.FT_EEPROM_ERASE_FAILED;

            case FT_STATUS.FT_EEPROM_NOT_PRESENT:
                return DeviceStatus.FT_EEPROM_NOT_PRESENT;

            case FT_STATUS.FT_EEPROM_NOT_PROGRAMMED:
                return DeviceStatus.FT_EEPROM_NOT_PROGRAMMED;

            case FT_STATUS.FT_INVALID_ARGS:
                return DeviceStatus.FT_INVALID_ARGS;

            case FT_STATUS.FT_OTHER_ERROR:
                return DeviceStatus.FT_OTHER_ERROR;

            // Any FT_STATUS value not listed above throws instead of returning a default. The
            // status text becomes the exception's parameter-name argument, so an unnamed numeric
            // value shows as its number.
            default:
                throw new ArgumentOutOfRangeException(status.ToString());
        }
    }
    internal static bool IsOk(this FT_STATUS status) => status == FT_STATUS.FT_OK;
    /// <summary>
    /// True for every value other than FT_OK, including values that ToDeviceStatus would reject.
    /// </summary>
    internal static bool IsNotOk(this FT_STATUS status) => !IsOk(status);
}
