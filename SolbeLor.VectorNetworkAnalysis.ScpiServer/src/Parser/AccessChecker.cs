using System.Runtime.CompilerServices;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

/// <summary>
///     This utility class performs checks concerning allowance to access commands, parameters and
///     properties.
/// </summary>
internal static class AccessChecker
{
    /// <summary>
    /// Single board tests are allowed only in Engine mode. On refusal, the error is recorded before
    /// returning false, so callers need not add their own.
    /// </summary>
    public static bool CanAccessSingleBoardTests(ScpiDevice scpiDevice)
    {
        if (scpiDevice.DeviceSettings.MeasurementParameter != MeasurementParameters.Engine)
        {
            scpiDevice.AddError(
                new CommandError(string.Format(ErrorMessages.AccessError,
                                               scpiDevice.DeviceSettings.MeasurementParameter)));
        }

        return scpiDevice.DeviceSettings.MeasurementParameter == MeasurementParameters.Engine;
    }

    /// <summary>
    /// Calibrator access is allowed only in Calibrate mode. The error text names the current mode.
    /// </summary>
    public static bool CanAccessCalibrator(ScpiDevice scpiDevice)
    {
        if (scpiDevice.DeviceSettings.MeasurementParameter != MeasurementParameters.Calibrate)
        {
            scpiDevice.AddError(
                new CommandError(string.Format(ErrorMessages.AccessError,
                                               scpiDevice.DeviceSettings.MeasurementParameter)));
        }

        return scpiDevice.DeviceSettings.MeasurementParameter == MeasurementParameters.Calibrate;
    }

    public static bool CanAccessStandardCommands(ScpiDevice scpiDevice)
    {
        // Only the Calibrate and Engine modes block standard commands. Every other value passes,
        // including any value added to the enumeration later.
        switch (scpiDevice.DeviceSettings.MeasurementParameter)
        {
            case MeasurementParameters.Calibrate:
            case MeasurementParameters.Engine:
                scpiDevice.AddError(
                    new CommandError(string.Format(ErrorMessages.AccessError,
                                                   scpiDevice.DeviceSettings.MeasurementParameter)));

                return false;

            default:
                return true;
        }
    }


    public static bool CheckIfCalibrationIsAllowed(ScpiDevice scpiDevice)
    {
        // This check uses a different flag and message from CheckIfCalibrationStatusIsEnabled.
        if (!scpiDevice.IsDeviceCalibrationAllowed)
        {
            scpiDevice.AddError(new CommandError(ErrorMessages.AccessErrorEnableCalibrationStatus));
        }

        return scpiDevice.IsDeviceCalibrationAllowed;
    }

    public static bool CheckIfCalibrationStatusIsEnabled(ScpiDevice scpiDevice)
    {
        if (!scpiDevice.IsDeviceCalibrationEnabled)
        {
            // The error reports the current measurement parameter, not a calibration-specific
            // text.
            scpiDevice.AddError(
                new CommandError(string.Format(ErrorMessages.AccessError,
                                               scpiDevice.DeviceSettings.MeasurementParameter)));
        }

        return scpiDevice.IsDeviceCalibrationEnabled;
    }

    public static bool CheckIfDeviceSupportsMeasurement(ScpiDevice scpiDevice,
                                                        MeasurementParameters measurementParameter,
                                                        ZMethods zMethods)
    {
        var availableCaps = scpiDevice.DeviceCapabilities;
        var neededCaps    = measurementParameter.ReadCapabilities(zMethods);
        // HasFlag is true only if every bit of neededCaps is present in availableCaps. A need of
        // zero always passes.
        if (availableCaps.HasFlag(neededCaps)) { return true; }

        // A missing capability is reported as an undefined header rather than an access error, and
        // both the measurement and the Z method appear in the text.
        scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.DeviceDoesNotSupportMeasurement,
                                                                   measurementParameter,
                                                                   zMethods)));

        return false;
    }

    public static bool CheckIfMeasurementIsAllowed(ScpiDevice scpiDevice, MeasurementParameters measurement)
    {
        // The two receiver board status measurements skip the capability check. They pass only
        // while device calibration is enabled.
        var allowedWithSingleBoardTest =
            measurement == MeasurementParameters.EngineReadReceiverBoardStatus ||
            measurement == MeasurementParameters.EngineWriteReceiverBoardStatus;

        return !allowedWithSingleBoardTest
                   ? CheckIfDeviceSupportsMeasurement(scpiDevice,
                                                      measurement,
                                                      scpiDevice.DeviceSettings.ZMethod)
                   : CheckIfCalibrationStatusIsEnabled(scpiDevice);
    }

    public static bool CheckIfMeasurementIsAllowed(ScpiDevice scpiDevice, ZMethods zMethod)
    {
        // Unlike the other overload, this one decides from the measurement already set in the
        // device settings, not from an argument. The zMethod argument reaches only the capability
        // check.
        var allowedWithSingleBoardTest =
            scpiDevice.DeviceSettings.MeasurementParameter ==
            MeasurementParameters.EngineReadReceiverBoardStatus ||
            scpiDevice.DeviceSettings.MeasurementParameter ==
            MeasurementParameters.EngineWriteReceiverBoardStatus;

        return !allowedWithSingleBoardTest
                   ? CheckIfDeviceSupportsMeasurement(scpiDevice,
                                                      scpiDevice.DeviceSettings.MeasurementParameter,
                                                      zMethod)
                   : CheckIfCalibrationStatusIsEnabled(scpiDevice);
    }

    /// <summary>
    ///     Checks if the scpiDevice is a Bode500, if true returns true, else it adds the corresponding Error to
    ///     the list of occurred errors in <format location="0">scpiDevice</format>
    /// </summary>
    /// <param name="scpiDevice">The device which should receive the message</param>
    /// <returns></returns>
    public static bool TryCheckIsBode500Device(ScpiDevice scpiDevice,
                                               bool       checkForEmbedded,
                                               [CallerMemberName]
                                               string? callingMember = null)
    {
        // The device type is checked before the embedded flag, so a device of another type always
        // gets the generic message rather than the remote-device one.
        if (!scpiDevice.IsBode500)
        {
            scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.DeviceDoesNotSupportMethodCall,
                                                                callingMember)));
            return false;
        }
        // Non-Bode500 devices were already rejected above. When checkForEmbedded is false, any
        // Bode500 passes. When it is true, only an embedded Bode500 passes, and a remote one gets
        // its own error text below.
        if (!checkForEmbedded || checkForEmbedded && scpiDevice.IsBode500Embedded)
        {
            return true;
        }
        scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.RemoteDeviceDoesNotSupportMethodCall,
                                                                   callingMember)));
        return false;
    }

    /// <summary>
    ///     Checks if the scpiDevice is a Bode100, if true returns true, else it adds the corresponding Error to
    ///     the list of occurred errors in <format location="0">scpiDevice</format>
    /// </summary>
    /// <param name="scpiDevice">The device which should receive the message</param>
    /// <returns></returns>
    public static bool TryCheckIsBode100Device(ScpiDevice scpiDevice, [CallerMemberName] string? callingMember = null)
    {
        // When callingMember is omitted, the compiler fills in the caller's name, so the error
        // names the method that was refused.
        if (scpiDevice.IsBode100) { return true; }

        scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.DeviceDoesNotSupportMethodCall,
                                                                   callingMember)));

        return false;
    }

    /// <summary>
    ///     Checks if the scpiDevice is a Bode100, if true returns true, else it adds the corresponding Error to
    ///     the list of occurred errors in <format location="0">scpiDevice</format>
    /// </summary>
    /// <param name="scpiDevice">The device which should receive the message</param>
    /// <returns></returns>
    public static bool TryCheckIsBode100R1Device(ScpiDevice scpiDevice, [CallerMemberName] string? callingMember = null)
    {
        if (scpiDevice.IsBode100R1) { return true; }

        scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.DeviceDoesNotSupportMethodCall,
                                                                   callingMember)));

        return false;
    }

    /// <summary>
    ///     Checks if the scpiDevice is a Franeo, if true returns true, else it adds the corresponding Error to
    ///     the list of occurred errors in <format location="0">scpiDevice</format>
    /// </summary>
    /// <param name="scpiDevice">The device which should receive the message</param>
    /// <returns></returns>
    public static bool TryCheckIsFraneoDevice(ScpiDevice scpiDevice, [CallerMemberName] string? callingMember = null)
    {
        if (scpiDevice.IsFraneo) { return true; }

        scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.DeviceDoesNotSupportMethodCall,
                                                                   callingMember)));

        return false;
    }

    /// <summary>
    ///     Checks if the scpiDevice is a Bode device, if true returns true, else it adds the corresponding Error to
    ///     the list of occurred errors in <see cref="ScpiDevice" />
    /// </summary>
    /// <param name="scpiDevice">The device which should receive the message</param>
    /// <returns></returns>
    public static bool TryCheckIsBodeDevice(ScpiDevice scpiDevice, [CallerMemberName] string? callingMember = null)
    {
        // Both Bode100 and Bode500 pass. Any other device type is refused.
        if (scpiDevice.IsBode100 || scpiDevice.IsBode500) { return true; }

        scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.DeviceDoesNotSupportMethodCall,
                                                                   callingMember)));

        return false;
    }

    /// <summary>
    ///     Checks if the scpiDevice is a Bode500, if false returns true, else it adds the corresponding Error to
    ///     the list of occurred errors with the message <paramref name="errorMessage" />
    /// </summary>
    /// <param name="scpiDevice">The device which should receive the message</param>
    /// <param name="errorMessage"></param>
    /// <returns></returns>
    public static bool TryCheckIsNoBode500Device(ScpiDevice scpiDevice, string errorMessage)
    {
        // The caller supplies the full error text, so nothing names the calling member here.
        if (!scpiDevice.IsBode500) { return true; }

        scpiDevice.AddError(new HeaderUndefinedError(errorMessage));
        return false;
    }
}
