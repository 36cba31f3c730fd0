/*
 * Maps parsed SCPI commands onto actions and settings of a ScpiDevice. Every handler takes the
 * argument strings, an optional channel and trace, and the device, and usually runs a chain of
 * ParameterChecker and AccessChecker calls joined by && or early returns. The first failed check
 * ends the handler before any device state changes. Handlers then either assign a device or
 * DeviceSettings property or call a device method, some wrapped in AsOpc or a Perform…AsOpc call.
 * Errors a handler raises itself go through AddError, and the engine switch commands find their
 * target property through SwitchMapping and the caller's method name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using MathNet.Numerics;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.Engine;
using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.EmbeddedDevice;
using SolbeLor.Embedded.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings;
using static SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser.DictionaryEntries;
using ErrorMessages = SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties.ErrorMessages;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

/// <summary>
///     Implementation of commands (partially).
/// </summary>
public static class CommandMethods
{
    #region System node

    /// <summary>
    ///     Commands the device to set the data transmission format.
    /// </summary>
    internal static void SetDataTransmissionFormat(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The argument count is checked first, here and in nearly every handler below, so
        // arguments[0] is only read once the count is known. A failed check returns before
        // DataTransmissionFormat is touched.
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        // Upper-casing with the invariant culture gives "abc" and "ABC" the same lookup key
        // whatever the server's locale. A key missing from DataFormatDictionary stops the command
        // and leaves the current format unchanged.
        if (!ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out DataTransmissionFormats format, DataFormatDictionary)) return;
        // The format is stored only in DeviceSettings; nothing else is called here.
        scpiDevice.DeviceSettings.DataTransmissionFormat = format;
    }

    /// <summary>
    ///     Commands the device to abort its current action.
    /// </summary>
    internal static void Abort(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        // Abort is not called directly but handed to AsOpc as a delegate. ResetDevice below is
        // wrapped the same way, while ClearRegisters, SetOperationComplete and PresetRegisters are
        // called directly.
        scpiDevice.AsOpc(scpiDevice.Abort);
    }

    /// <summary>
    ///     Commands the device to clear the status registers.
    /// </summary>
    internal static void ClearRegisters(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        // Takes no arguments; any extra argument fails the count check and the registers stay as
        // they are.
        scpiDevice.ClearRegisters();
    }

    /// <summary>
    ///     Commands the device to perform a reset.
    /// </summary>
    internal static void ResetDevice(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        // Like Abort, the reset runs through AsOpc instead of being invoked straight from the
        // handler.
        scpiDevice.AsOpc(scpiDevice.ResetDevice);
    }

    /// <summary>
    ///     Commands the device to set OPC.
    /// </summary>
    internal static void SetOperationComplete(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        // Called directly rather than through AsOpc, after the zero-argument check passes.
        scpiDevice.SetOperationComplete();
    }

    /// <summary>
    ///     Commands the device to set a value for the event status enable.
    /// </summary>
    internal static void SetEventStatusEnable(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        // The upper bound 255 keeps the parsed int inside a byte, so the cast on the next line
        // cannot wrap. For example "32" parses to 32 and is stored as byte 32.
        if (!ParameterChecker.TryCheckForStatusRegisters(scpiDevice, arguments[0], out int value, 255)) return;
        // The cast is lossless only because of the 255 limit in the check above; raising that
        // limit would make larger inputs wrap.
        scpiDevice.SetEventStatusEnable((byte)value);
    }

    /// <summary>
    ///     Commands the device to set a value for the operation negative transition filter.
    /// </summary>
    internal static void SetOperationNegativeTransitionFilter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        // The upper bound ushort.MaxValue (65535) makes the cast to ushort below lossless. The
        // same bound and cast are used by the other operation and questionable register setters in
        // this region.
        if (!ParameterChecker.TryCheckForStatusRegisters(scpiDevice, arguments[0], out int value, ushort.MaxValue)) return;
        // If TryCheckForStatusRegisters fails, this setter is never reached and the filter keeps
        // its previous value.
        scpiDevice.SetOperationNegativeTransitionFilter((ushort)value);
    }

    /// <summary>
    ///     Commands the device to set a value for the operation positive transition filter.
    /// </summary>
    internal static void SetOperationPositiveTransitionFilter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!ParameterChecker.TryCheckForStatusRegisters(scpiDevice, arguments[0], out int value, ushort.MaxValue)) return;
        // Same pattern as the negative filter: the value checked against 65535 is cast to ushort
        // and forwarded.
        scpiDevice.SetOperationPositiveTransitionFilter((ushort)value);
    }

    /// <summary>
    ///     Commands the device to set a value for the operation status enable.
    /// </summary>
    internal static void SetOperationStatusEnable(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!ParameterChecker.TryCheckForStatusRegisters(scpiDevice, arguments[0], out int value, ushort.MaxValue)) return;
        // The enable mask uses the same 16-bit limit as the transition filters.
        scpiDevice.SetOperationStatusEnable((ushort)value);
    }

    /// <summary>
    ///     Commands the device to set a value for the questionable negative transition filter.
    /// </summary>
    internal static void SetQuestionableNegativeTransitionFilter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!ParameterChecker.TryCheckForStatusRegisters(scpiDevice, arguments[0], out int value, ushort.MaxValue)) return;
        // Questionable filters follow the operation filters exactly, only the target setter
        // differs.
        scpiDevice.SetQuestionableNegativeTransitionFilter((ushort)value);
    }

    /// <summary>
    ///     Commands the device to set a value for the questionable positive transition filter.
    /// </summary>
    internal static void SetQuestionablePositiveTransitionFilter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!ParameterChecker.TryCheckForStatusRegisters(scpiDevice, arguments[0], out int value, ushort.MaxValue)) return;
        // A value above 65535 is rejected by the checker and never reaches this cast.
        scpiDevice.SetQuestionablePositiveTransitionFilter((ushort)value);
    }

    /// <summary>
    ///     Commands the device to set a value for the questionable status enable.
    /// </summary>
    internal static void SetQuestionableStatusEnable(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!ParameterChecker.TryCheckForStatusRegisters(scpiDevice, arguments[0], out int value, ushort.MaxValue)) return;
        // Same 16-bit range and cast as the other questionable register setters.
        scpiDevice.SetQuestionableStatusEnable((ushort)value);
    }

    /// <summary>
    ///     Commands the device to set a value for the service request enable.
    /// </summary>
    internal static void SetServiceRequestEnable(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        // Like the event status enable, the limit of 255 makes the byte cast on the next line
        // lossless.
        if (!ParameterChecker.TryCheckForStatusRegisters(scpiDevice, arguments[0], out int value, 255)) return;
        scpiDevice.SetServiceRequestEnable((byte)value);
    }

    /// <summary>
    ///     Commands the device to set the status registers to preset.
    /// </summary>
    internal static void SetStatusRegistersToPreset(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        // Takes no arguments; the preset is applied directly without AsOpc.
        scpiDevice.PresetRegisters();
    }

    /// <summary>
    ///     Commands the device to wait as asynchronous operation.
    /// </summary>
    internal static void Wait(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        // Wait() blocks the calling thread until the task returned by WaitAsync(true) completes,
        // so this handler does not return before then. An exception from that task surfaces
        // wrapped in an AggregateException.
        scpiDevice.WaitAsync(true).Wait();
    }

    #endregion

    #region Calibrate node

    /// <summary>
    ///     Commands the device to clear the calibration state.
    /// </summary>
    internal static void ReleaseActivationForCalibration(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        // The null-conditional call skips the release if the device reference is null.
        scpiDevice?.ReleaseCalibrateStatus();
    }
    #endregion

    #region System date and time nodes

    internal static void SetSystemDate(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The checks run left to right and stop at the first failure: exactly three arguments, all
        // numeric, then the device-type check. A wrong argument count is therefore reported even
        // on a device that would fail TryCheckIsBode500Device.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 3) && ParameterChecker.TryCheckForNumericValues(scpiDevice, arguments, out var converted) && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(SetSystemDate)))) return;
        // The device clock supplies the time of day. If GetSystemDate returns no value, the
        // command ends here without adding an error and nothing is written.
        var devTime = scpiDevice.GetSystemDate();
        if (!devTime.HasValue) return;

        // Each numeric value is cast to int, which drops any fraction, so 3.9 becomes 3.
        var intSet = Array.ConvertAll(converted, x => (int)x);
        var setOther = new[] {devTime.Value.Hour, devTime.Value.Minute, devTime.Value.Second};
        // The six-element vector is the three given values followed by hour, minute and second
        // from the device. For arguments a, b, c the result is [a, b, c, hour, minute, second],
        // the layout SetSystemDateTime receives.
        var setVector = intSet.Concat(setOther).ToArray();
        scpiDevice.SetSystemDateTime(setVector);
    }

    internal static void SetSystemTime(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Same three-step check chain as SetSystemDate: count of three, numeric conversion, then
        // device type.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 3) && ParameterChecker.TryCheckForNumericValues(scpiDevice, arguments, out var converted) && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(SetSystemTime)))) return;
        // Here the device clock supplies the date part instead of the time part; a missing clock
        // value ends the command silently.
        var devTime = scpiDevice.GetSystemDate();
        if (!devTime.HasValue) return;

        // The int cast truncates fractional input the same way as in SetSystemDate.
        var intSet = Array.ConvertAll(converted, x => (int)x);
        var setOther = new[] {devTime.Value.Year, devTime.Value.Month, devTime.Value.Day};
        // The device's year, month and day come first and the three given values follow. This
        // keeps the same six-slot layout as SetSystemDate, so both commands feed SetSystemDateTime
        // consistently.
        var setVector = setOther.Concat(intSet).ToArray();
        scpiDevice.SetSystemDateTime(setVector);
    }

    internal static void SetSystemDateTime(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Needs six numeric arguments; the device clock is not read, so all six slots come from
        // the client.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 6) && ParameterChecker.TryCheckForNumericValues(scpiDevice, arguments, out var converted) && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(SetSystemDateTime)))) return;
        // The arguments keep their given order and are cast to int, dropping fractions.
        var setVector = Array.ConvertAll(converted, x => (int)x);
        scpiDevice?.SetSystemDateTime(setVector);
    }
    #endregion

    #region CalibrateLoad nodes

    internal static void CalibrateLoadFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // FullRange or UserRange picks the range and the CalibrationOptions value picks the
        // standard. The eight Calibrate…Range handlers below differ only in this pair; all check
        // for zero arguments and standard-command access first.
        scpiDevice.ExecuteCalibration(CalibrationMode.FullRange, CalibrationOptions.Load);
    }

    internal static void CalibrateLoadUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // The UserRange variant of the load calibration, otherwise identical to the full-range
        // one.
        scpiDevice.ExecuteCalibration(CalibrationMode.UserRange, CalibrationOptions.Load);
    }
    #endregion

    #region CalibrateOpen nodes

    internal static void CalibrateOpenFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Same pattern with the open standard.
        scpiDevice.ExecuteCalibration(CalibrationMode.FullRange, CalibrationOptions.Open);
    }

    internal static void CalibrateOpenUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // User-range open calibration; only the mode argument differs from the full-range version.
        scpiDevice.ExecuteCalibration(CalibrationMode.UserRange, CalibrationOptions.Open);
    }
    #endregion

    #region CalibrateShort nodes

    internal static void CalibrateShortFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Same pattern with the short standard.
        scpiDevice.ExecuteCalibration(CalibrationMode.FullRange, CalibrationOptions.Short);
    }

    internal static void CalibrateShortUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // User-range short calibration.
        scpiDevice.ExecuteCalibration(CalibrationMode.UserRange, CalibrationOptions.Short);
    }
    #endregion

    #region CalibrateThru nodes

    internal static void CalibrateThruFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Same pattern with the thru standard.
        scpiDevice.ExecuteCalibration(CalibrationMode.FullRange, CalibrationOptions.Thru);
    }

    internal static void CalibrateThruUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // User-range thru calibration.
        scpiDevice.ExecuteCalibration(CalibrationMode.UserRange, CalibrationOptions.Thru);
    }
    #endregion

    #region CalibrateInternal node

    internal static void CalibrateInternal(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Three checks in order: no arguments, standard-command access, then
        // TryCheckIsBode100Device. Any other device type stops here before
        // ExecuteInternalCalibration is reached.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateInternal))))
        {
            return;
        }

        // Reached only after all three checks have passed.
        scpiDevice.ExecuteInternalCalibration();
    }
    #endregion

    #region Trigger nodes

    internal static void GenerateTriggerIeee(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // An IEEE trigger is accepted only when the source is Bus. Any other source adds a
        // TriggerIgnoredError naming the trigger type and the current source, and no trigger is
        // generated.
        if (scpiDevice.TriggerSource != TriggerSourceOptions.Bus)
        {
            scpiDevice.AddError(new TriggerIgnoredError(string.Format(ErrorMessages.TriggerNotSupportingTriggerSource, TriggerType.Ieee, scpiDevice.TriggerSource)));
            return;
        }

        // Reached only with the Bus trigger source.
        scpiDevice.GenerateTrigger(TriggerType.Ieee);
    }

    internal static void GenerateTriggerImmediate(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Immediate triggers are refused only for the External source; every other source, Bus
        // included, lets the trigger through.
        if (scpiDevice.TriggerSource == TriggerSourceOptions.External)
        {
            // The message is built from the same resource string as the IEEE case, filled with
            // Immediate and the current source.
            scpiDevice.AddError(new TriggerIgnoredError(string.Format(ErrorMessages.TriggerNotSupportingTriggerSource, TriggerType.Immediate, scpiDevice.TriggerSource)));
            return;
        }

        scpiDevice.GenerateTrigger(TriggerType.Immediate);
    }

    internal static void GenerateTriggerSingle(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Same rule as the immediate trigger: only the External source refuses a single trigger.
        if (scpiDevice.TriggerSource == TriggerSourceOptions.External)
        {
            scpiDevice.AddError(new TriggerIgnoredError(string.Format(ErrorMessages.TriggerNotSupportingTriggerSource, TriggerType.Single, scpiDevice.TriggerSource)));
            return;
        }

        // Reached for every trigger source except External.
        scpiDevice.GenerateTrigger(TriggerType.Single);
    }
    #endregion

    #region Measurement nodes

    internal static void ResetAveraging(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Takes no arguments; the averaging reset goes straight to the device.
        scpiDevice.ResetAveraging();
    }

    internal static void SetAttenuationChannel1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // TryCheckForNonDecimalNumber only yields a whole number. Whether it is an allowed
        // attenuation is decided later by the AttenuationDictionary lookup in SetAttenuation.
        if (!ParameterChecker.TryCheckForNonDecimalNumber(scpiDevice, arguments[0], out int attenuation)) return;
        // The channel number is fixed by the handler; SetAttenuationChannel2 passes 2 instead.
        SetAttenuation(scpiDevice, 1, attenuation);
    }

    internal static void SetAttenuationChannel2(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        if (!ParameterChecker.TryCheckForNonDecimalNumber(scpiDevice, arguments[0], out int attenuation)) return;
        SetAttenuation(scpiDevice, 2, attenuation);
    }

    internal static void SetAveragingState(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // The parsed boolean replaces IsAveragingEnabled directly; a string TryCheckForBoolean
        // rejects leaves it unchanged.
        if (!ParameterChecker.TryCheckForBoolean(scpiDevice, arguments[0], out var value)) return;
        scpiDevice.IsAveragingEnabled = value;
    }

    internal static void SetAveragingCount(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The bounds are read from DeviceSettings before the argument count is checked, so
        // DeviceSettings is accessed even for a command that is then rejected.
        int minAverages = (int)scpiDevice.DeviceSettings.MinNumberOfAverageCycles;
        int maxAverages = (int)scpiDevice.DeviceSettings.MaxNumberOfAverageCycles;
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // The bounds are used twice: ConvertConstants rewrites the argument text with them before
        // parsing, and the checker takes them as maximum and minimum. A whole number outside
        // [minAverages, maxAverages] stops the command.
        if (!ParameterChecker.TryCheckForNonDecimalNumber(scpiDevice, arguments[0].ConvertConstants(maxAverages, minAverages), out var value, maxAverages, minAverages)) return;
        scpiDevice.AveragingCount = value;
    }

    internal static void SetCalibrationEnableFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        if (!ParameterChecker.TryCheckForBoolean(scpiDevice, arguments[0], out var value)) return;
        // The parsed boolean is passed through unchanged with FullRange; the user-range handler
        // below passes UserRange instead.
        scpiDevice.SetCalibrationEnableState(CalibrationMode.FullRange, value);
    }

    internal static void SetCalibrationEnableUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        if (!ParameterChecker.TryCheckForBoolean(scpiDevice, arguments[0], out var value)) return;
        scpiDevice.SetCalibrationEnableState(CalibrationMode.UserRange, value);
    }

    internal static void SetCalibrationMultiModeValueFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out CalibrationMultiMode value, MultimodeToggleDictionary))) return;
        // Only the FullRange multi-mode value is written here;
        // SetCalibrationMultiModeValueUserRange handles the other range.
        scpiDevice.SetCalibrationMultiModeValue(CalibrationMode.FullRange, value);
    }

    internal static void SetCalibrationMultiModeValueUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out CalibrationMultiMode value, MultimodeToggleDictionary))) return;
        scpiDevice.SetCalibrationMultiModeValue(CalibrationMode.UserRange, value);
    }

    internal static void SetCalibrationLoad(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The resistor limits are read before the argument checks, like the other range-bound
        // setters in this region.
        double minLoadResistor = scpiDevice.DeviceSettings.MinLoadResistor;
        double maxLoadResistor = scpiDevice.DeviceSettings.MaxLoadResistor;
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Parsed with the Ohm unit and checked against [MinLoadResistor, MaxLoadResistor]. The
        // same limits also go to ConvertConstants before parsing.
        if (!ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ConvertConstants(maxLoadResistor, minLoadResistor), out var value, maxLoadResistor, minLoadResistor, false, MeasurementUnits.Ohm)) return;
        // Stored in ohms exactly as parsed; no scaling is applied, unlike the short delay time
        // below.
        scpiDevice.CalibrationLoad = value;
    }

    internal static void SetCalibrationShortDelayTime(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        double minShortDelayTime = scpiDevice.DeviceSettings.MinShortDelayTime;
        double maxShortDelayTime = scpiDevice.DeviceSettings.MaxShortDelayTime;
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // The value is parsed in seconds and checked against the delay-time limits before it is
        // scaled.
        if (!ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ConvertConstants(maxShortDelayTime, minShortDelayTime), out var valueInSeconds, maxShortDelayTime, minShortDelayTime, false, MeasurementUnits.Seconds)) return;
        // Multiplying by 1e12 converts seconds to picoseconds before storing. For example 2.5e-11
        // s becomes 25.
        scpiDevice.CalibrationShortDelayTime = 1e12 * valueInSeconds;
    }

    internal static void SetCenterFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        double maxFrequency = scpiDevice.DeviceSettings.MaxFrequency;
        double minFrequency = scpiDevice.DeviceSettings.MinFrequency;
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // The frequency limits feed only ConvertConstants. This call passes no range to
        // TryCheckForValueWithUnits, and the parsed value in Hz goes to SetCenterFrequency as it
        // is.
        if (!ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ConvertConstants(maxFrequency, minFrequency), out var valueInHz, false, MeasurementUnits.Hertz)) return;
        scpiDevice.DeviceSettings.SetCenterFrequency(valueInHz);
    }

    internal static void SetDwell(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        double minDelayTime = scpiDevice.DeviceSettings.MinDutDelayTime;
        double maxDelayTime = scpiDevice.DeviceSettings.MaxDutDelayTime;
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Parsed in seconds against [MinDutDelayTime, MaxDutDelayTime]; the accepted value is
        // written to SettlingTime unchanged.
        if (!ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ConvertConstants(maxDelayTime, minDelayTime), out var value, maxDelayTime, minDelayTime, false, MeasurementUnits.Seconds)) return;
        scpiDevice.SettlingTime = value;
    }

    internal static void SetFrequencySpan(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        double minFrequencySpan = scpiDevice.DeviceSettings.MinFrequencySpan;
        double maxFrequencySpan = scpiDevice.DeviceSettings.MaxFrequencySpan;
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // As with the center frequency, the span limits only feed ConvertConstants, and the parsed
        // Hz value goes to SetFrequencySpan.
        if (!ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ConvertConstants(maxFrequencySpan, minFrequencySpan), out var valueInHz, false, MeasurementUnits.Hertz)) return;
        scpiDevice.DeviceSettings.SetFrequencySpan(valueInHz);
    }

    internal static void SetGainChannel1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Any numeric value is accepted; no range is passed to the checker here.
        if (!ParameterChecker.TryCheckForNumericValue(scpiDevice, arguments[0], out var gain, false)) return;
        // The channel is fixed to 1 by this handler and to 2 in SetGainChannel2.
        scpiDevice.SetGain(1, gain);
    }

    internal static void SetGainChannel2(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        if (!ParameterChecker.TryCheckForNumericValue(scpiDevice, arguments[0], out var gain, false)) return;
        scpiDevice.SetGain(2, gain);
    }

    internal static void SetInputImpedanceChannel1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Parsed in ohms first, so unit-bearing input is normalised to a plain number before the
        // lookup.
        if (!ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var impedanceInOhms, false, MeasurementUnits.Ohm)) return;
        // The value is formatted with the invariant culture to form the TerminationDictionary key,
        // so the key never depends on the locale's decimal separator; for example 50 ohms becomes
        // "50". A value that is not a key stops the command.
        if (!ParameterChecker.TryFindDictionaryEntry(scpiDevice, impedanceInOhms.ToString(CultureInfo.InvariantCulture), out Termination termination, TerminationDictionary)) return;
        scpiDevice.SetTermination(1, termination);
    }

    internal static void SetInputImpedanceChannel2(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        if (!ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var impedanceInOhms, false, MeasurementUnits.Ohm)) return;
        // Same ohm-to-string lookup as channel 1, then the termination goes to channel 2.
        if (!ParameterChecker.TryFindDictionaryEntry(scpiDevice, impedanceInOhms.ToString(CultureInfo.InvariantCulture), out Termination termination, TerminationDictionary)) return;
        scpiDevice.SetTermination(2, termination);
    }

    internal static void SetMeasurementParameter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The code below handles both one and two arguments. The first argument must name a
        // MeasurementsDictionary entry that CheckIfMeasurementIsAllowed accepts before anything is
        // set.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1, 1)
              && ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out MeasurementParameters parameter, MeasurementsDictionary)
              && AccessChecker.CheckIfMeasurementIsAllowed(scpiDevice, parameter)))
        {
            return;
        }

        // A second argument counts only if TryCheckForDefaultConstant accepts it; the parameter is
        // then set with false as the second flag.
        if (arguments.Length > 1 && ParameterChecker.TryCheckForDefaultConstant(scpiDevice, arguments[1].ToUpperInvariant()))
        {
            scpiDevice.SetMeasurementParameter(parameter, false);
        }
        else if (arguments.Length == 1)
        {
            // With exactly one argument the parameter is set with true. With two arguments whose
            // second fails the default-constant check, neither branch runs and nothing is set.
            scpiDevice.SetMeasurementParameter(parameter, true);
        }
    }

    internal static void SetParameterSelect(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
    }

    internal static void SetParameterCount(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Accepts only whole numbers from 1 to CommonDefinitions.MaximumSupportedTraces.
        ParameterChecker.TryCheckForUnsignedInteger(scpiDevice, arguments[0], out _, (uint)CommonDefinitions.MaximumSupportedTraces, (uint)1);
    }

    internal static void SetNominalImpedance(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The try covers the whole body, so a NotSupportedException from reading the presets, from
        // the checks or from the assignment becomes one HeaderUndefinedError naming this method.
        try
        {
            double maxZ0 = scpiDevice.DeviceSettings.Presets.Z0Maximum;
            double minZ0 = scpiDevice.DeviceSettings.Presets.Z0Minimum;
            double defaultZ0 = scpiDevice.DeviceSettings.Presets.Z0Default;
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
            if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
            // Unlike the other setters here, ConvertConstants also receives the default Z0 value
            // along with the maximum and minimum.
            if (!ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ConvertConstants(maxZ0, minZ0, defaultZ0), out var value, maxZ0, scpiDevice.Presets.Z0Minimum, false, MeasurementUnits.Ohm)) return;
            scpiDevice.NominalImpedance = value;
        }
        catch (NotSupportedException)
        {
            // The error carries the method name through nameof, so renaming the method keeps the
            // message in step.
            scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.DeviceDoesNotSupportMethodCall, nameof(SetNominalImpedance))));
        }
    }

    /// <summary>
    ///     Commands the device to set number of points.
    /// </summary>
    internal static void SetNumberOfMeasurementPoints(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        var minPoints = (int)scpiDevice.DeviceSettings.MinNumberOfPoints;
        var maxPoints = (int)scpiDevice.DeviceSettings.MaxNumberOfPoints;
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Must be a whole number in [MinNumberOfPoints, MaxNumberOfPoints]. There is no
        // ConvertConstants step, so the argument text is parsed exactly as given.
        if (!ParameterChecker.TryCheckForNonDecimalNumber(scpiDevice, arguments[0], out var number, maxPoints, minPoints)) return;
        scpiDevice.DeviceSettings.NumberOfPoints = number;
    }

    internal static void SetOutputLevel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // The numeric level is bounded by MinOutputLevel and MaxOutputLevel from DeviceSettings
        // and then written to SourceLevel.
        if (!ParameterChecker.TryCheckForNumericValue(scpiDevice, arguments[0], out var value, scpiDevice.DeviceSettings.MaxOutputLevel, scpiDevice.DeviceSettings.MinOutputLevel, false)) return;
        scpiDevice.SourceLevel = value;
    }

    internal static void SetOutputLevels(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // There is no argument-count check. Any number of values is passed to
        // TryCheckForValuesWithUnits, each in dBm within the output-level limits, and the whole
        // result replaces ShapedLevels.
        if (!(AccessChecker.CanAccessStandardCommands(scpiDevice) && ParameterChecker.TryCheckForValuesWithUnits(scpiDevice, arguments, out var results, false, MeasurementUnits.dBm, scpiDevice.DeviceSettings.MaxOutputLevel, scpiDevice.DeviceSettings.MinOutputLevel)))
            return;

        scpiDevice.DeviceSettings.ShapedLevels = results;
    }

    internal static void SetOutputLevelFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Same pattern for frequencies in Hz within [MinFrequency, MaxFrequency]. This list is set
        // by its own command, separately from ShapedLevels.
        if (!(AccessChecker.CanAccessStandardCommands(scpiDevice) && ParameterChecker.TryCheckForValuesWithUnits(scpiDevice, arguments, out var results, false, MeasurementUnits.Hertz, scpiDevice.DeviceSettings.MaxFrequency, scpiDevice.DeviceSettings.MinFrequency)))
            return;

        scpiDevice.DeviceSettings.ShapedFrequencies = results;
    }

    internal static void SetOutputLevelMode(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out PowerModes powerMode, PowerModeDictionary)))
        {
            return;
        }

        scpiDevice.DeviceSettings.PowerMode = powerMode;
    }

    internal static void SetPowerAutoOff(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryCheckForBoolean(scpiDevice, arguments[0], out var powerAutoOff))) return;

        // Set only after count, access and boolean parsing have all passed.
        scpiDevice.PowerAutoOff = powerAutoOff;
    }

    internal static void SetReceiverBandwidth(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Four steps in order: count, access, parsing the value in Hz, then the dictionary lookup.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out double receiverBandwidthInHz, false, MeasurementUnits.Hertz)
              && ParameterChecker.TryFindDictionaryEntry(scpiDevice, (int)(receiverBandwidthInHz * 1000), out ReceiverBandwidth bandwidth, ReceiverBandwidthDictionary, kv => (int)kv.Value <= (int)scpiDevice.MaximumReceiverBandwidth)))
        {
            return;
        }

        // Integer division by 1000 turns the enum value back into whole hertz; for example 10000
        // becomes 10.
        scpiDevice.ReceiverBandwidth = (int)bandwidth / 1000;
    }

    internal static void SetResultsFormat(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out ResultsFormats resultsFormat, ResultsDictionary))) return;
        scpiDevice.DeviceSettings.ResultsFormat = resultsFormat;
    }

    internal static void SetStartFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        double maximum = scpiDevice.DeviceSettings.MaxFrequency;
        double minimum = scpiDevice.DeviceSettings.MinFrequency;
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // The frequency limits are handed only to ConvertConstants; SetStartFrequency receives the
        // parsed value in Hz.
        if (!ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ConvertConstants(maximum, minimum), out var startFrequencyInHz, false, MeasurementUnits.Hertz)) return;
        scpiDevice.DeviceSettings.SetStartFrequency(startFrequencyInHz);
    }

    internal static void SetStopFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        double maximum = scpiDevice.DeviceSettings.MaxFrequency;
        double minimum = scpiDevice.DeviceSettings.MinFrequency;
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)) return;
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return;
        // Same parsing as the start frequency; the value goes to SetStopFrequency.
        if (!ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ConvertConstants(maximum, minimum), out var stopFrequencyInHz, false, MeasurementUnits.Hertz)) return;
        scpiDevice.DeviceSettings.SetStopFrequency(stopFrequencyInHz);
    }

    internal static void SetSweepType(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out SweepMode sweepMode, SweepModeDictionary))) return;
        scpiDevice.DeviceSettings.SweepMode = sweepMode;
    }

    internal static void SetPathSwitchSettlingTime(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && AccessChecker.TryCheckIsBode500Device(scpiDevice, false, nameof(SetPathSwitchSettlingTime))
              && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out double pathSwitchSettlingTimeInSec, SolbeLor.BaseCommon.CommonDefinitions.MaxPathSwitchSettlingTime / 1000d, SolbeLor.BaseCommon.CommonDefinitions.MinPathSwitchSettlingTime / 1000d, false, MeasurementUnits.Seconds)))
        {
            return;
        }

        // Stored in seconds as parsed, after the device-type and range checks passed.
        scpiDevice.PathSwitchSettlingTime = pathSwitchSettlingTimeInSec;
    }

    internal static void SetToPreset(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessStandardCommands(scpiDevice))) return;
        // One Guid is created per command.
        var guid = Guid.NewGuid();
        // The same Guid value is captured by the lambda for SetToPreset and also passed to AsOpc,
        // so both calls carry one shared identifier.
        scpiDevice.AsOpc(() => scpiDevice.SetToPreset(true, true, guid), false, guid);
    }

    internal static void SetTriggerContinuesMode(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryCheckForBoolean(scpiDevice, arguments[0], out var triggerContinuesValue))) return;
        // The parsed boolean is assigned to IsTriggerInContinuesMode unchanged.
        scpiDevice.IsTriggerInContinuesMode = triggerContinuesValue;
    }

    internal static void SetTriggerSource(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out TriggerSourceOptions triggerSource, TriggerSourceDictionary))) return;
        scpiDevice.TriggerSource = triggerSource;
    }

    internal static void SetZMethod(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1, 1)
              && ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out ZMethods zMethod, ZMethodsDictionary)
              && AccessChecker.CheckIfMeasurementIsAllowed(scpiDevice, zMethod)))
        {
            return;
        }

        if (arguments.Length > 1 && ParameterChecker.TryCheckForDefaultConstant(scpiDevice, arguments[1].ToUpperInvariant()))
        {
            // A second argument accepted as the default constant sets the method with false.
            scpiDevice.SetZMethod(zMethod, false);
        }
        else if (arguments.Length == 1)
        {
            // With one argument the flag is true. Two arguments where the second is not the
            // default constant set nothing.
            scpiDevice.SetZMethod(zMethod, true);
        }
    }

    internal static void SetZParameter(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out ImpedanceMeasurements impedanceMeasurement, ImpedanceDictionary))) return;
        scpiDevice.DeviceSettings.ImpedanceMeasurement = impedanceMeasurement;
    }

    internal static void TriggerInitiateImmediate(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessStandardCommands(scpiDevice))) return;
        // Runs only with no arguments and standard-command access.
        scpiDevice.TriggerInitiateImmediate();
    }
    #endregion

    #region FileSystem nodes

    internal static void SaveCalibrationData(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryCheckForStringQuotes(scpiDevice, arguments[0])
              && ParameterChecker.TryCheckForValidCalibrationFileName(scpiDevice, arguments[0], false, out var name))) return;
        // The name comes from the out parameter of the file-name check rather than from the raw
        // argument.
        scpiDevice.SaveCalibrationData(name);
    }

    internal static void LoadFullRangeCalibrationData(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryCheckForStringQuotes(scpiDevice, arguments[0])
              && ParameterChecker.TryCheckForValidCalibrationFileName(scpiDevice, arguments[0], true, out var name))) return;
        // Loads into the full-range set using the name validated above.
        scpiDevice.LoadFullRangeCalibrationData(name);
    }

    internal static void LoadUserRangeCalibrationData(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryCheckForStringQuotes(scpiDevice, arguments[0])
              && ParameterChecker.TryCheckForValidCalibrationFileName(scpiDevice, arguments[0], true, out var name))) return;
        // Same checks as the full-range load; the data goes to the user-range set.
        scpiDevice.LoadUserRangeCalibrationData(name);
    }

    internal static void ClearCalibrationFile(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CanAccessStandardCommands(scpiDevice)
              && ParameterChecker.TryCheckForStringQuotes(scpiDevice, arguments[0])
              && ParameterChecker.TryCheckForValidCalibrationFileName(scpiDevice, arguments[0], true, out string name))) return;
        // Uses the same name validation as the load commands, with the flag set to true.
        scpiDevice.ClearCalibrationFile(name);
    }
    #endregion

    #region Engine nodes

    internal static void SetEngineSourceOffsets(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Each value must lie in 0..4095. The device type and single-board access are checked
        // after parsing, so a malformed value is reported before either of them.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 2, 1)
              && ParameterChecker.TryCheckForUnsignedShorts(scpiDevice, arguments, out var values, 4095, 0)
              && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(SetEngineSourceOffsets))
              && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        scpiDevice.SetEngineSourceOffset(values);
    }

    /// <summary>
    /// The four boolean wrappers here name an IBode100CommandDefinition property through nameof, so
    /// renaming that property updates these keys as well.
    /// </summary>
    internal static void SetEngine50Ohms(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<bool>(arguments, scpiDevice, nameof(IBode100CommandDefinition.Calibration50Ohm),
        ParameterChecker.TryCheckForBoolean);

    internal static void SetEngineShort(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<bool>(arguments, scpiDevice, nameof(IBode100CommandDefinition.CalibrationShort), ParameterChecker.TryCheckForBoolean);

    internal static void SetEngineOpen(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<bool>(arguments, scpiDevice, nameof(IBode100CommandDefinition.CalibrationOpen), ParameterChecker.TryCheckForBoolean);

    internal static void SetEngineDirectCurrent(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<bool>(arguments, scpiDevice, nameof(IBode100CommandDefinition.CalibrationDC), ParameterChecker.TryCheckForBoolean);

    internal static void SetEngineSourceAttenuation(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The device type selects the argument count: two dB values when IsBode500 is true, one
        // otherwise.
        if (scpiDevice.IsBode500)
        {
            if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 2))
            {
                return;
            }

            // Both arguments are upper-cased before unit parsing, so the unit text is matched
            // regardless of case.
            if (!ParameterChecker.TryCheckForValuesWithUnits(scpiDevice, new[] {arguments[0].ToUpperInvariant(), arguments[1].ToUpperInvariant()}, out var valuesInDb, false, MeasurementUnits.dB))
            {
                return;
            }

            // Single-board access is checked only after parsing, so a parse error is reported
            // first.
            if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                return;
            }

            try
            {
                // Two dB values are combined into one device setting; a NotSupportedException from
                // the conversion or the apply becomes a ParameterIllegalError carrying its
                // message.
                var deviceAttenuationSettingValue = ParameterChecker.ConvertToDeviceSourceAttenuation(valuesInDb[0], valuesInDb[1]);
                scpiDevice.ApplySingleBoardCommandDefinition(nameof(IBode100CommandDefinition.SourceAttenuator), deviceAttenuationSettingValue);
            }
            catch (NotSupportedException ex)
            {
                scpiDevice.AddError(new ParameterIllegalError(ex.Message));
            }
        }
        else
        {
            // The single-value path needs exactly one argument, parsed in dB.
            if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
                  && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ToUpperInvariant(), out var valueInDb, false, MeasurementUnits.dB))) return;
            if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice)) return;
            try
            {
                // The one-argument overload of ConvertToDeviceSourceAttenuation is used here, with
                // the same NotSupportedException mapping.
                var deviceAttenuationSettingValue = ParameterChecker.ConvertToDeviceSourceAttenuation(valueInDb);
                scpiDevice.ApplySingleBoardCommandDefinition(nameof(IBode100CommandDefinition.SourceAttenuator), deviceAttenuationSettingValue);
            }
            catch (NotSupportedException ex)
            {
                scpiDevice.AddError(new ParameterIllegalError(ex.Message));
            }
        }
    }

    /// <summary>
    /// Each wrapper picks a parser matching the property's type: ushort here, ulong for the DDS
    /// frequency, bool for the multiplier and a Hz value for the device frequency.
    /// </summary>
    internal static void SetEngineDacSignalLevel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<ushort>(arguments, scpiDevice, nameof(IBode100CommandDefinition.SourceDdsDacSignalLevel), ParameterChecker.TryCheckForUnsignedShortNumber);

    internal static void SetEngineSourceDdsFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<ulong>(arguments, scpiDevice, nameof(IBode100CommandDefinition.SourceDdsFrequency), ParameterChecker.TryCheckForUnsignedLongNumber);

    internal static void SetEngineSourceDdsMultiplier(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<bool>(arguments, scpiDevice, nameof(IBode100CommandDefinition.SourceDdsMultiplier), ParameterChecker.TryCheckForBoolean);

    /// <summary>
    /// The overload taking infinityAllowed and a unit is used, so the argument is upper-cased and
    /// parsed in Hz before it is applied.
    /// </summary>
    internal static void SetEngineSourceDeviceFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<double>(arguments, scpiDevice, nameof(IBode100CommandDefinition.SourceDeviceFrequency), false, MeasurementUnits.Hertz, ParameterChecker.TryCheckForValueWithUnits);
    #endregion

    #region Engine switch nodes

    /// <summary>
    /// Each switch wrapper forwards to SetEngineSwitches, which identifies the switch from this
    /// wrapper's own method name through CallerMemberName and SwitchMapping. A wrapper missing from
    /// SwitchMapping does nothing.
    /// </summary>
    internal static void SetEngineChannel1AttenuationFirst10Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel1AttenuationSecond10Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel1Attenuation20Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel2AttenuationFirst10Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel2AttenuationSecond10Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel2Attenuation20Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel1DirectCurrent(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel2DirectCurrent(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel1ImpedanceBridge(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel2ImpedanceBridge(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel1On(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel2On(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel1Resistor50Ohm(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineChannel2Resistor50Ohm(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineMeasureDetectorSignals(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineMeasureRFSignals(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    /// <summary>
    /// Not a switch: CommandIndex is written through the generic helper as an unsigned short.
    /// </summary>
    internal static void SetEngineCommandIndex(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<ushort>(arguments, scpiDevice, nameof(IBode100CommandDefinition.CommandIndex), ParameterChecker.TryCheckForUnsignedShortNumber);

    internal static void SetEngineCommonIn(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    internal static void SetEngineDdsPowerOn(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineSwitches(arguments, scpiDevice);

    /// <summary>
    /// CommandTime is parsed as an unsigned integer; EngineSendCommand falls back to this property
    /// when given no arguments.
    /// </summary>
    internal static void SetEngineCommandTime(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<uint>(arguments, scpiDevice, nameof(IBode100CommandDefinition.CommandTime), ParameterChecker.TryCheckForUnsignedInteger);

    /// <summary>
    /// Parsed in Hz through the unit-aware overload.
    /// </summary>
    internal static void SetEngineIntermediateFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => SetEngineCommandDefinition<double>(arguments, scpiDevice, nameof(IBode100CommandDefinition.IntermediateFrequency), false, MeasurementUnits.Hertz, ParameterChecker.TryCheckForValueWithUnits);

    internal static void SetEngineResetToDefault(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Takes no arguments; needs single-board access before the configuration is reset.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        scpiDevice.ResetSingleBoardConfiguration();
    }

    internal static void SetEngineOutputLevelVpp(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && ParameterChecker.TryCheckForNumericValue(scpiDevice, arguments[0], out var value, false)
              && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        // An ArgumentOutOfRangeException from the device becomes a NumericDataError built from
        // NumberExceedsRange and the exception message. Other exceptions propagate.
        try
        {
            scpiDevice.SetEngineOutputLevelVpp(value);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            scpiDevice.AddError(new NumericDataError(string.Format(ErrorMessages.NumberExceedsRange, ex.Message)));
        }
    }

    internal static void SetEngineOutputLevelDBm(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && ParameterChecker.TryCheckForNumericValue(scpiDevice, arguments[0], out var value, false)
              && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        // Same out-of-range handling as the Vpp level, for a value in dBm.
        try
        {
            scpiDevice.SetEngineOutputLevelDBm(value);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            scpiDevice.AddError(new NumericDataError(string.Format(ErrorMessages.NumberExceedsRange, ex.Message)));
        }
    }

    internal static void SetEngineLocalOscillatorFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ToUpperInvariant(), out var hertz, false, MeasurementUnits.Hertz)
              && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        scpiDevice.SetEngineLocalOscillatorFrequency(hertz);
    }

    internal static void SetEngineSourceFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0].ToUpperInvariant(), out var hertz, false, MeasurementUnits.Hertz)
              && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        scpiDevice.SetEngineSourceFrequency(hertz);
    }

    internal static void EngineSendCommand(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // An empty argument list is replaced with the current CommandTime read from the device, so
        // the bare command sends again with the existing time and the count check below sees one
        // argument.
        arguments = InitializeSendCommandArguments(arguments, scpiDevice);
        // The command time must be a whole number, and single-board access is checked last.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1) && ParameterChecker.TryCheckForNonDecimalNumber(scpiDevice, arguments[0], out var commandTime) && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        scpiDevice.EngineSendCommand(commandTime);
    }

    /// <summary>
    ///     <para>hardware reset.</para>
    /// </summary>
    internal static void EngineHardwareReset(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        scpiDevice.EngineHardwareReset();
    }

    internal static void EngineWriteDefaultDeviceCalibration(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The device type decides the arguments. With IsBode500 none are taken and column index 0
        // is used; otherwise one whole-number argument supplies the column index.
        if (scpiDevice.IsBode500)
        {
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                scpiDevice.EngineWriteDefaultDeviceCalibration(0);
            }
        }
        else
        {
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1) && ParameterChecker.TryCheckForNonDecimalNumber(scpiDevice, arguments[0], out var columnIndex) && AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                scpiDevice.EngineWriteDefaultDeviceCalibration(columnIndex);
            }
        }
    }

    internal static void SetEngineTriggerOutput(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The frequency must lie in 0..1e6 and the duty cycle in 0..100. Both are parsed before
        // the device-type and access checks.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 2)
              && ParameterChecker.TryCheckForNumericValue(scpiDevice, arguments[0], out var frequency, 1e6, 0, false)
              && ParameterChecker.TryCheckForNumericValue(scpiDevice, arguments[1], out var dutyCycle, 100, 0, false)
              && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(SetEngineTriggerOutput))
              && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        scpiDevice.SetEngineTriggerOutput(frequency, dutyCycle);
    }
    #endregion

    #region Helper methods

    /// <summary>
    ///     Writes the given channel gain calibration values of the specified channel and algorithm.
    /// </summary>
    private static void CalibrateChannelGainResultsValues(Channel channel, MeasurementAlgorithm mode, string[] arguments, ScpiDevice scpiDevice)
    {
        (bool, DeviceErrorOrEvent) paramCheckFunc(string[] a)
        {
            // The argument count must be non-zero and one less than the number of audio or radio
            // frequencies, as chosen by mode. For example, 11 stored frequencies require 10
            // values.
            return a.Length == 0 || !a.Length.Equals(mode == MeasurementAlgorithm.AudioFrequency ? scpiDevice.ChannelGainCalibration.Results.AudioFrequencies.Count - 1 : scpiDevice.ChannelGainCalibration.Results.RadioFrequencies.Count - 1)
                ? (false, new ParameterMissingError(string.Format(ErrorMessages.NumberOfValuesAreNotDoubleOfFrequencies, scpiDevice.ImpedanceCalibration.Results.DeviationFrequencies.Count)))
                : (true, null);
        }

        // Count first, then calibrator access, then TryCheckIsBode100Device, and only then numeric
        // conversion, so a type or access failure is reported before any parse error.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, paramCheckFunc) && AccessChecker.CanAccessCalibrator(scpiDevice) && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateChannelGainResultsValues)) && ParameterChecker.TryCheckForNumericValues(scpiDevice, arguments, out var converted))) return;

        // Channel and mode select one of four result lists. ToList builds a new list, so the
        // stored list is separate from the converted array.
        switch (channel)
        {
            case Channel.Channel1:
                if (mode == MeasurementAlgorithm.AudioFrequency)
                {
                    scpiDevice.ChannelGainCalibration.Results.AudioFrequencyValuesChannel1 = converted.ToList();
                    break;
                }

                scpiDevice.ChannelGainCalibration.Results.RadioFrequencyValuesChannel1 = converted.ToList();
                break;
            case Channel.Channel2:
                if (mode == MeasurementAlgorithm.AudioFrequency)
                {
                    scpiDevice.ChannelGainCalibration.Results.AudioFrequencyValuesChannel2 = converted.ToList();
                    break;
                }

                scpiDevice.ChannelGainCalibration.Results.RadioFrequencyValuesChannel2 = converted.ToList();
                break;
        }
    }
    #endregion

    #region Engine read and write

    /// <summary>
    /// Keys are wrapper method names taken through nameof; values are the property names passed to
    /// ApplySingleBoardCommandDefinition. The keys must equal the names CallerMemberName supplies,
    /// or the switch command has no effect.
    /// </summary>
    private static readonly IDictionary<string, string> SwitchMapping = new Dictionary<string, string>
    {
        {nameof(SetEngineChannel1AttenuationFirst10Decibel), "Channel1Attenuator10dB1"},
        {nameof(SetEngineChannel1AttenuationSecond10Decibel), "Channel1Attenuator10dB2"},
        {nameof(SetEngineChannel1Attenuation20Decibel), "Channel1Attenuator20dB"},
        {nameof(SetEngineChannel2AttenuationFirst10Decibel), "Channel2Attenuator10dB1"},
        {nameof(SetEngineChannel2AttenuationSecond10Decibel), "Channel2Attenuator10dB2"},
        {nameof(SetEngineChannel2Attenuation20Decibel), "Channel2Attenuator20dB"},
        {nameof(SetEngineChannel1DirectCurrent), "Channel1DC"},
        {nameof(SetEngineChannel2DirectCurrent), "Channel2DC"},
        {nameof(SetEngineChannel1ImpedanceBridge), "Channel1ImpedanceBridge"},
        {nameof(SetEngineChannel2ImpedanceBridge), "Channel2ImpedanceBridge"},
        {nameof(SetEngineChannel1On), "Channel1On"},
        {nameof(SetEngineChannel2On), "Channel2On"},
        {nameof(SetEngineChannel1Resistor50Ohm), "Channel1Resistor50Ohm"},
        {nameof(SetEngineChannel2Resistor50Ohm), "Channel2Resistor50Ohm"},
        {nameof(SetEngineMeasureDetectorSignals), "MeasureDetectorSignals"},
        {nameof(SetEngineMeasureRFSignals), "MeasureRFSignals"},
        {nameof(SetEngineCommonIn), "CommonIn"},
        {nameof(SetEngineDdsPowerOn), "DdsPowerOn"}
    };

    private static void SetEngineSwitches(string[] arguments, ScpiDevice scpiDevice, [CallerMemberName] string callingMember = null)
    {
        // An unmapped caller name ends the call silently, without adding an error.
        if (callingMember == null || !SwitchMapping.TryGetValue(callingMember, out var callingPropertyName)) return;
        // Every switch is boolean, so TryCheckForBoolean is the parser for all of them.
        SetEngineCommandDefinition<bool>(arguments, scpiDevice, callingPropertyName, ParameterChecker.TryCheckForBoolean);
    }

    /// <summary>
    /// The delegate parses arguments[0] as given, without upper-casing, into TOut. Order: count of
    /// one, parse, single-board access, then the value is applied under propertyName.
    /// </summary>
    private static void SetEngineCommandDefinition<TOut>(string[] arguments, ScpiDevice scpiDevice, string propertyName, Extensions.Func<ScpiDevice, string, TOut> parameterChecker)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && parameterChecker(scpiDevice, arguments[0], out var converted)
              && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        scpiDevice.ApplySingleBoardCommandDefinition(propertyName, converted);
    }

    private static void SetEngineCommandDefinition<TOut>(string[] arguments, ScpiDevice scpiDevice, string propertyName, bool infinityAllowed, MeasurementUnits unit, Extensions.Func<ScpiDevice, string, bool, MeasurementUnits, TOut> parameterChecker)
    {
        // Unlike the first overload, this one upper-cases the argument and forwards
        // infinityAllowed and the unit to the parser.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && parameterChecker(scpiDevice, arguments[0].ToUpperInvariant(), out var converted, infinityAllowed, unit)
              && AccessChecker.CanAccessSingleBoardTests(scpiDevice))) return;
        scpiDevice.ApplySingleBoardCommandDefinition(propertyName, converted);
    }

    #endregion

    #region outsourced methods

    private static void SetAttenuation(ScpiDevice scpiDevice, int channel, int attenuation)
    {
        // The whole number is looked up in AttenuationDictionary; a value that is not a key stops
        // the command before the device is called.
        if (!ParameterChecker.TryFindDictionaryEntry(scpiDevice, attenuation, out Attenuation dictionaryAttenuationValue, AttenuationDictionary)) return;
        scpiDevice.SetAttenuation(channel, dictionaryAttenuationValue);
    }

    private static string[] InitializeSendCommandArguments(string[] arguments, ScpiDevice scpiDevice)
    {
        // Null or non-empty arguments are returned unchanged; only an empty array is replaced.
        if (arguments == null || arguments.Length != 0) return arguments;
        var commandTime = scpiDevice.ReadSingleBoardCommandDefinition<uint>(nameof(IBode100CommandDefinition.CommandTime));
        // The current command time becomes a one-element argument list, which is parsed again by
        // the caller's checks.
        arguments = new[] {commandTime.ToString()};

        return arguments;
    }

    /// <summary>
    ///     Sets the calibration status.
    /// </summary>
    internal static void SetCalibrateStatus(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Needs exactly one boolean argument, and CheckIfCalibrationIsAllowed must pass before the
        // boolean is parsed.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
              && AccessChecker.CheckIfCalibrationIsAllowed(scpiDevice)
              && ParameterChecker.TryCheckForBoolean(scpiDevice, arguments[0], out var value))) return;
        scpiDevice.WriteCalibrateStatus(value);
    }

    internal static void CalibrateReadFlash(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // TryCheckIsNoBode500Device rejects IsBode500 devices with ReadWriteFlashNotSupported
        // before calibrator access is checked.
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)
              && AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.ReadWriteFlashNotSupported)
              && AccessChecker.CanAccessCalibrator(scpiDevice))) return;
        scpiDevice.CalibrateReadCalibrationFromDevice();
    }

    internal static void CalibrateWriteFlash(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!(ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)
              && AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.ReadWriteFlashNotSupported)
              && AccessChecker.CanAccessCalibrator(scpiDevice))) return;
        // Same checks as reading the flash, then the calibration is written to the device.
        scpiDevice.CalibrateWriteCalibrationToDevice();
    }

    internal static void CalibrateWriteFile(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (scpiDevice.IsBode500)
        {
            // The IsBode500 branch takes no file-name argument.
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                // If Calibrator is not a Bode500Calibrator, the as-cast yields null and the
                // null-conditional chain gives null. That null is then compared with the device
                // serial below.
                var calibratorBoardSerial = (scpiDevice.Calibrator as Bode500Calibrator)?.CalibrationData.DeviceProperties.BoardSerial.Value;
                var deviceBoardSerial = Bode500R1Device.BoardSerialNumber.Value;
                if (calibratorBoardSerial != deviceBoardSerial)
                {
                    // On a mismatch a CalibrationError names both serials and no file is written.
                    scpiDevice.AddError(new CalibrationError(string.Format(ErrorMessages.BoardSerialNumberMissmatch, calibratorBoardSerial, deviceBoardSerial)));
                    return;
                }

                // An empty string is passed as the name on this branch.
                scpiDevice.CalibrateWriteCalibrationToFile(string.Empty);
            }
        }
        else
        {
            // The other branch needs one quoted argument.
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1) && AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.TryCheckForStringQuotes(scpiDevice, arguments[0]))
            {
                // The argument is passed as given; TrimQuotes is not applied here.
                scpiDevice.CalibrateWriteCalibrationToFile(arguments[0]);
            }
        }
    }

    internal static void CalibrateResultsSerials(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Two arguments are required, IsBode500 devices are rejected with ApplySerialsNotAllowed,
        // and both strings must pass TryCheckForSerialNumbers.
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 2)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.ApplySerialsNotAllowed)
            && ParameterChecker.TryCheckForSerialNumbers(scpiDevice, arguments))
        {
            scpiDevice.CalibrateWriteSerialNumbers(arguments[0], arguments[1]);
        }
    }

    internal static void CalibrateResultsDeviceOption(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsFraneoDevice(scpiDevice, ErrorMessages.ApplyDeviceOptionNotAllowed)
            && ParameterChecker.TryCheckForUnsignedInteger(scpiDevice, arguments[0], out var option))
        {
            // The option must parse as an unsigned integer before it is written.
            scpiDevice.CalibrateWriteDeviceOption(option);
        }
    }

    internal static void CalibrateResultsCalibrationOperatorName(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateResultsCalibrationOperatorName))
            && ParameterChecker.TryCheckForStringQuotes(scpiDevice, arguments[0]))
        {
            // TrimQuotes removes the surrounding quotes that TryCheckForStringQuotes required, so
            // only the text inside them is stored.
            scpiDevice.GeneralCalibration.Results.CalibrationOperatorName = arguments[0].TrimQuotes();
        }
    }

    internal static void CalibrateResultsCalibrationCompanyName(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateResultsCalibrationCompanyName))
            && ParameterChecker.TryCheckForStringQuotes(scpiDevice, arguments[0]))
        {
            // Same quoting rules as the operator name.
            scpiDevice.GeneralCalibration.Results.CalibrationCompany = arguments[0].TrimQuotes();
        }
    }

    internal static void CalibrateResultsFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 2)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var startFreq, double.MaxValue, 0, false, MeasurementUnits.Hertz)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[1], out var stopFreq, double.MaxValue, 0, false, MeasurementUnits.Hertz))
        {
            // The start must be strictly below the stop. Equal values such as 1000 and 1000 fall
            // through to the ParameterError, and nothing is written.
            if (startFreq < stopFreq)
            {
                scpiDevice.CalibrateWriteFrequencies(startFreq, stopFreq);
                return;
            }

            scpiDevice.AddError(new ParameterError(string.Format(ErrorMessages.WrongParameterOrderLessThan, startFreq, stopFreq)));
        }
    }

    internal static void CalibrateResultsPowers(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 2)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var minDbm, double.MaxValue, double.MinValue, false, MeasurementUnits.dBm)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[1], out var maxDbm, double.MaxValue, minDbm, false, MeasurementUnits.dBm))
        {
            scpiDevice.CalibrateWritePowers(minDbm, maxDbm);
        }
    }

    internal static void CalibrateResultsVoltages(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 2)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var vppMin, double.MaxValue, 0, false, MeasurementUnits.Volt)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[1], out var vppMax, double.MaxValue, vppMin, false, MeasurementUnits.Volt))
        {
            scpiDevice.CalibrateWriteVoltages(vppMin, vppMax);
        }
    }

    internal static void CalibrateResultsQuartzOscillatorFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1) && AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var clockSetHz, double.MaxValue, 0, false, MeasurementUnits.Hertz))
        {
            // The quartz frequency must be at least 0 Hz.
            scpiDevice.CalibrateWriteQuartzOscillatorFrequency(clockSetHz);
        }
    }

    internal static void CalibrateClockVoltage(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1) && AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var clockVoltage, double.MaxValue, 0, false, MeasurementUnits.Volt))
        {
            // The voltage is only stored; starting the clock calibration is left to the set and
            // execute commands.
            scpiDevice.ClockCalibration.Voltage = clockVoltage;
        }
    }

    internal static void CalibrateClockSet(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1) && AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var clockSet, double.MaxValue, 0, false, MeasurementUnits.Hertz))
        {
            // PerformSetAsOpc and PerformExecuteAsOpc below take one frequency each.
            scpiDevice.ClockCalibration.PerformSetAsOpc(clockSet);
        }
    }

    internal static void CalibrateClockExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1) && AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var frequency, double.MaxValue, 0, false, MeasurementUnits.Hertz))
        {
            scpiDevice.ClockCalibration.PerformExecuteAsOpc(frequency);
        }
    }

    internal static void CalibrateSourceFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1) && AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var frequency, double.MaxValue, 0, false, MeasurementUnits.Hertz))
        {
            // IsBode500 decides the target object: OutputPowerCalibration on those devices,
            // SourceAttenuatorCalibration's source settings otherwise.
            if (scpiDevice.IsBode500)
            {
                scpiDevice.OutputPowerCalibration.Frequency = frequency;
            }
            else
            {
                scpiDevice.SourceAttenuatorCalibration.SourceCalibration.SourceFrequency = frequency;
            }
        }
    }

    internal static void CalibrateSourceAttenuators(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Each attenuation value may lie between 0 and 31.5 dB.
        const double upperLimit = 31.5;
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 2)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceAttenuators))
            && ParameterChecker.TryCheckForValuesWithUnits(scpiDevice, arguments, out var attenuationDecades, false, MeasurementUnits.dB, upperLimit, 0)
            && ParameterChecker.TryCheckForValidBode500SourceAttenuation(scpiDevice, attenuationDecades, out var finalAttenuator))
        {
            scpiDevice.OutputPowerCalibration.Attenuator1 = finalAttenuator[0];
            scpiDevice.OutputPowerCalibration.Attenuator2 = finalAttenuator[1];
        }
    }

    internal static void CalibrateSourceAttenuationExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Calibrator access is checked before the argument count here, the reverse of most
        // neighbouring handlers.
        if (AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)
            && AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.CalibrateSourceAttenuationExecuteNotSupported))
        {
            scpiDevice.SourceAttenuatorCalibration.PerformExecuteAsOpc();
        }
    }

    internal static void CalibrateSourcePowerSet(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        var nominalOff = false;
        // Only the variable for the active device branch is filled; the other keeps its default.
        bool? minMaxOff = null;
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1) && AccessChecker.CanAccessCalibrator(scpiDevice))
        {
            // The ternary picks the parser by device type: a nominal/off keyword as bool when
            // IsBode500 is true, a min/max/off keyword as nullable bool otherwise.
            if (scpiDevice.IsBode500
                    ? ParameterChecker.TryCheckForNominalOffAsBoolean(scpiDevice, arguments[0], out nominalOff)
                    : ParameterChecker.TryCheckForMinMaxOffAsBoolean(scpiDevice, arguments[0], out minMaxOff))
            {
                // The same IsBode500 test is repeated to send the parsed value to the matching
                // calibration object.
                if (scpiDevice.IsBode500)
                {
                    scpiDevice.OutputPowerCalibration.PerformSetAsOpc(nominalOff);
                }
                else
                {
                    scpiDevice.SourcePowerCalibration.PerformSetAsOpc(minMaxOff);
                }
            }
        }
    }

    internal static void CalibrateSourcePowerExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 2)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.CalibrateSourcePowerExecuteNotSupported)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var min, false, MeasurementUnits.dBm)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[1], out var max, false, MeasurementUnits.dBm))
        {
            scpiDevice.SourcePowerCalibration.PerformExecuteAsOpc(min, max);
        }
    }

    internal static void CalibrateOutputAttenuators(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // One argument is required per attenuator value of the enum (its other names add none).
        // Adding a value to the enum changes how many values this command needs.
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, Enum.GetValues<Bode500SourceAttenuator>().Distinct().Count())
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.TryCheckForValuesWithUnits(scpiDevice, arguments, out var attenuatorValues, false, MeasurementUnits.dB, null, 0)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateOutputAttenuators)))
        {
            // The collection is cleared first, so each run replaces the whole set rather than
            // adding to an existing one.
            scpiDevice.OutputPowerCalibration.Results.OutputAttenuator.Clear();
            // Ascending order fixes which argument belongs to which attenuator: argument i goes to
            // the i-th smallest enum value.
            var availableOutputAttenuators = Enum.GetValues<Bode500SourceAttenuator>().Distinct().OrderBy(x => x).ToList();
            for (var i = 0; i < availableOutputAttenuators.Count; i++)
            {
                scpiDevice.OutputPowerCalibration.Results.OutputAttenuator.Add(availableOutputAttenuators[i], attenuatorValues[i]);
            }
        }
    }

    internal static void CalibrateOutputNominalPower(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var nominalPower, false, MeasurementUnits.dBm)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateOutputNominalPower)))
        {
            scpiDevice.OutputPowerCalibration.Results.OutputPowerNominal = nominalPower;
        }
    }

    internal static void CalibrateOutputPowerFrequencyResponseValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The required count equals the number of entries already in OutputPowerFrequencyResponse,
        // so that collection must be filled before this command can succeed.
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, scpiDevice.OutputPowerCalibration.Results.OutputPowerFrequencyResponse.Count)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.TryCheckForValuesWithUnits(scpiDevice, arguments, out var frequencyResponseValues, false, MeasurementUnits.dB)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateOutputPowerFrequencyResponseValues)))
        {
            // Keys are sorted ascending, so argument i belongs to the i-th lowest key regardless
            // of the collection's own order.
            var orderedKeys = scpiDevice.OutputPowerCalibration.Results.OutputPowerFrequencyResponse.Select(kv => kv.Key).OrderBy(f => f).ToList();
            for (var i = 0; i < orderedKeys.Count; i++)
            {
                // Keys at or below 1000 are forced to 0 and their argument is ignored. For keys
                // 500, 1000 and 2000 with arguments 0.3, 0.2 and 0.1, the stored values are 0, 0
                // and 0.1.
                var valueToApply = orderedKeys[i] <= 1000 ? 0 : frequencyResponseValues[i];
                scpiDevice.OutputPowerCalibration.Results.OutputPowerFrequencyResponse[orderedKeys[i]] = valueToApply;
            }
        }
    }

    internal static void CalibrateOffsetExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)
            && AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.OffsetAdcCalibrationNotSupported)
            && AccessChecker.CanAccessCalibrator(scpiDevice))
        {
            // IsBode500 devices are rejected with OffsetAdcCalibrationNotSupported before
            // calibrator access is checked.
            scpiDevice.OffsetCalibration.PerformExecuteAsOpc();
        }
    }

    internal static void CalibrateOffsetChannel1Adc(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The four channel handlers below only fix the channel number and delegate to the shared
        // helpers.
        CalibrateOffsetChannelAdc(1, arguments, scpiDevice);
    }

    internal static void CalibrateOffsetChannel2Adc(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        CalibrateOffsetChannelAdc(2, arguments, scpiDevice);
    }

    internal static void CalibrateOffsetChannel1Multiplier(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        CalibrateOffsetChannelMultiplier(1, arguments, scpiDevice);
    }

    internal static void CalibrateOffsetChannel2Multiplier(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        CalibrateOffsetChannelMultiplier(2, arguments, scpiDevice);
    }

    internal static void CalibrateChannelAttenuationExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.TryCheckForExternalInternalAsBoolean(scpiDevice, arguments[0], out var isExternal))
        {
            scpiDevice.ChannelAttenuatorCalibration.PerformExecuteAsOpc(isExternal);
        }
    }

    internal static void CalibrateInputAttenuationExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessCalibrator(scpiDevice))
        {
            // The flag is always false for this command.
            scpiDevice.InputAttenuatorCalibration.PerformExecuteAsOpc(false);
        }
    }

    internal static void CalibrateLinearAttenuationExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessCalibrator(scpiDevice))
        {
            // Devices without direct linear-path support get a CommandError and no calibration
            // starts.
            if (!scpiDevice.SupportsDirectLinearPathCalibration)
            {
                scpiDevice.AddError(new CommandError(ErrorMessages.DirectLinearPathCalibrationNotSupported));
                return;
            }

            scpiDevice.LinearPathAttenuationCalibration.PerformExecuteAsOpc();
        }
    }

    internal static void CalibrateGainPhaseExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessCalibrator(scpiDevice))
        {
            // Passes false; the internal variant below passes true to the same calibration.
            scpiDevice.GainPhaseCalibration.PerformExecuteAsOpc(false);
        }
    }

    internal static void CalibrateGainPhaseInternalExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessCalibrator(scpiDevice))
        {
            // Same calibration as above with the flag set to true.
            scpiDevice.GainPhaseCalibration.PerformExecuteAsOpc(true);
        }
    }

    internal static void CalibrateGainPhaseInternalValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The argument count must be non-zero and even: 4 passes, while 3 or 0 fail with
        // EvenAmountOfParametersRequired.
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, a => a.Length != 0 && Euclid.IsEven(a.Length) ? (true, null) : (false, new ParameterMissingError(ErrorMessages.EvenAmountOfParametersRequired)))
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.TryCheckForComplexValues(scpiDevice, arguments, out var intValues))
        {
            // ToList stores a new list built from the converted values.
            scpiDevice.GainPhaseCalibration.InternalCorrectionValues = intValues.ToList();
        }
    }

    internal static void CalibrateGainPhaseExternalValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, a => a.Length != 0 && Euclid.IsEven(a.Length) ? (true, null) : (false, new ParameterMissingError(ErrorMessages.EvenAmountOfParametersRequired)))
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateGainPhaseExternalValues))
            && ParameterChecker.TryCheckForComplexValues(scpiDevice, arguments, out var intValues))
        {
            scpiDevice.GainPhaseCalibration.ExternalCorrectionValues = intValues.ToList();
        }
    }

    internal static void CalibrateImpedanceExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateImpedanceExecute))
            && ParameterChecker.TryFindDictionaryEntry(scpiDevice, arguments[0].ToUpperInvariant(), out CalibrationOptions calOption, ImpedanceCalibrationDictionary))
        {
            scpiDevice.ImpedanceCalibration.PerformExecuteAsOpc(calOption);
        }
    }

    internal static void CalibrateImpedanceCalibrationKitSelect(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateImpedanceCalibrationKitSelect))
            && ParameterChecker.TryCheckForUnsignedInteger(scpiDevice, arguments[0].ToUpperInvariant(), out var selectIndex, (uint)CommonDefinitions.MaximumSupportedCalibrationKits, 1u))
        {
            scpiDevice.ImpedanceCalibration.CalibrationKitStandard.SelectIndex = selectIndex;
        }
    }

    internal static void CalibrateImpedanceCalibrationKitStandardImpedance(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateImpedanceCalibrationKitStandardImpedance))
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var impedance, double.MaxValue, 0, false, MeasurementUnits.Ohm))
        {
            scpiDevice.ImpedanceCalibration.CalibrationKitStandard.ReferenceStandard.Impedance = impedance;
        }
    }

    internal static void CalibrateImpedanceCalibrationKitStandardDelay(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateImpedanceCalibrationKitStandardDelay))
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var delayInSeconds, double.MaxValue, double.MinValue, false, MeasurementUnits.Seconds))
        {
            scpiDevice.ImpedanceCalibration.CalibrationKitStandard.ReferenceStandard.Delay = delayInSeconds;
        }
    }

    internal static void CalibrateImpedanceResultsOpenTau(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsOpenTau))
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var tauInSeconds, double.MaxValue, double.MinValue, false, MeasurementUnits.Seconds))
        {
            scpiDevice.ImpedanceCalibration.Results.OpenTau = tauInSeconds;
        }
    }

    internal static void CalibrateImpedanceResultsShortTau(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsShortTau))
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var tauInSeconds, double.MaxValue, double.MinValue, false, MeasurementUnits.Seconds))
        {
            scpiDevice.ImpedanceCalibration.Results.ShortTau = tauInSeconds;
        }
    }

    internal static void CalibrateImpedanceResultsDeviationsLoad(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        (bool, DeviceErrorOrEvent) paramCheckFunc(string[] a)
        {
            // The count must be non-zero and twice the number of deviation frequencies; five
            // frequencies require ten arguments.
            return a.Length == 0 || !a.Length.Equals(scpiDevice.ImpedanceCalibration.Results.DeviationFrequencies.Count * 2)
                ? (false, new ParameterMissingError(string.Format(ErrorMessages.NumberOfValuesAreNotDoubleOfFrequencies, scpiDevice.ImpedanceCalibration.Results.DeviationFrequencies.Count)))
                : (true, null);
        }

        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, paramCheckFunc) && AccessChecker.CanAccessCalibrator(scpiDevice) && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsDeviationsLoad)) && ParameterChecker.TryCheckForComplexValues(scpiDevice, arguments, out var intValues))
        {
            // The values come from TryCheckForComplexValues and replace the load deviations as a
            // new list.
            scpiDevice.ImpedanceCalibration.Results.LoadDeviations = intValues.ToList();
        }
    }

    internal static void CalibrateImpedanceResultsDeviationsOpen(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        (bool, DeviceErrorOrEvent) paramCheckFunc(string[] a)
        {
            // Same doubled count rule as the load deviations.
            return a.Length == 0 || !a.Length.Equals(scpiDevice.ImpedanceCalibration.Results.DeviationFrequencies.Count * 2)
                ? (false, new ParameterMissingError(string.Format(ErrorMessages.NumberOfValuesAreNotDoubleOfFrequencies, scpiDevice.ImpedanceCalibration.Results.DeviationFrequencies.Count)))
                : (true, null);
        }

        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, paramCheckFunc) && AccessChecker.CanAccessCalibrator(scpiDevice) && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsDeviationsOpen)) && ParameterChecker.TryCheckForComplexValues(scpiDevice, arguments, out var intValues))
        {
            scpiDevice.ImpedanceCalibration.Results.OpenDeviations = intValues.ToList();
        }
    }

    internal static void CalibrateImpedanceResultsDeviationsShort(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        (bool, DeviceErrorOrEvent) paramCheckFunc(string[] a)
        {
            // Same doubled count rule for the short standard.
            return a.Length == 0 || !a.Length.Equals(scpiDevice.ImpedanceCalibration.Results.DeviationFrequencies.Count * 2)
                ? (false, new ParameterMissingError(string.Format(ErrorMessages.NumberOfValuesAreNotDoubleOfFrequencies, scpiDevice.ImpedanceCalibration.Results.DeviationFrequencies.Count)))
                : (true, null);
        }

        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, paramCheckFunc) && AccessChecker.CanAccessCalibrator(scpiDevice) && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsDeviationsShort)) && ParameterChecker.TryCheckForComplexValues(scpiDevice, arguments, out var intValues))
        {
            scpiDevice.ImpedanceCalibration.Results.ShortDeviations = intValues.ToList();
        }
    }

    internal static void CalibrateChannelGainFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBodeDevice(scpiDevice, nameof(CalibrateChannelGainFrequency))
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var frequency, double.MaxValue, 0, false, MeasurementUnits.Hertz))
        {
            scpiDevice.ChannelGainCalibration.Frequency = frequency;
        }
    }

    internal static void CalibrateChannelGainOwnSource(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateChannelGainOwnSource))
            && ParameterChecker.TryCheckForBoolean(scpiDevice, arguments[0], out var useOwnSource))
        {
            scpiDevice.ChannelGainCalibration.UseOwnSource = useOwnSource;
        }
    }

    internal static void CalibrateChannelGainSourcePowerSet(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // There are three paths: IsBode100, IsBode500, or an error for any other device.
        if (scpiDevice.IsBode100)
        {
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                // The Bode100 path takes no arguments and always passes 11d.
                scpiDevice.ChannelGainCalibration.PerformSetAsOpc(11d);
            }
        }
        else if (scpiDevice.IsBode500)
        {
            // As in CalibrateSourceAttenuators, each value may lie between 0 and 31.5 dB.
            const double upperLimit = 31.5;
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 2)
                && AccessChecker.CanAccessCalibrator(scpiDevice)
                && ParameterChecker.TryCheckForValuesWithUnits(scpiDevice, arguments, out var attenuationDecades, false, MeasurementUnits.dB, upperLimit, 0)
                && ParameterChecker.TryCheckForValidBode500SourceAttenuation(scpiDevice, attenuationDecades, out var finalAttenuator))
            {
                // The two attenuator values from the validity check are passed in order.
                scpiDevice.ChannelGainCalibration.PerformSetAsOpc(finalAttenuator[0], finalAttenuator[1]);
            }
        }
        else
        {
            // A device of neither type gets a HeaderUndefinedError naming this method.
            scpiDevice.AddError(new HeaderUndefinedError(string.Format(ErrorMessages.DeviceDoesNotSupportMethodCall, nameof(CalibrateChannelGainSourcePowerSet))));
        }
    }

    /// <summary>
    /// The AF and RF wrappers differ only in the MeasurementAlgorithm passed on.
    /// </summary>
    internal static void CalibrateChannelGainCorrectionFactorAfExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => CalibrateChannelGainCorrectionFactorExecute(MeasurementAlgorithm.AudioFrequency, arguments, scpiDevice);

    internal static void CalibrateChannelGainCorrectionFactorRfExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice) => CalibrateChannelGainCorrectionFactorExecute(MeasurementAlgorithm.RadioFrequency, arguments, scpiDevice);

    /// <summary>
    ///     Initiates the calculation of the channel gain frequency response from the three given values.
    /// </summary>
    internal static void CalibrateChannelGainFrequencyResponseExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // Three numeric values are needed and are passed positionally to the calculation.
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 3)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBodeDevice(scpiDevice, nameof(CalibrateChannelGainFrequencyResponseExecute))
            && ParameterChecker.TryCheckForNumericValues(scpiDevice, arguments, out var tableFunction))
        {
            scpiDevice.ChannelGainCalibration.PerformCalculateFrequencyResponseExecuteAsOpc(tableFunction[0], tableFunction[1], tableFunction[2]);
        }
    }

    internal static void CalibrateChannelGainResultsChannel1AfValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        // The four result wrappers fix channel and algorithm and share
        // CalibrateChannelGainResultsValues.
        CalibrateChannelGainResultsValues(Channel.Channel1, MeasurementAlgorithm.AudioFrequency, arguments, scpiDevice);
    }

    internal static void CalibrateChannelGainResultsChannel1RfValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        CalibrateChannelGainResultsValues(Channel.Channel1, MeasurementAlgorithm.RadioFrequency, arguments, scpiDevice);
    }

    internal static void CalibrateChannelGainResultsChannel2AfValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        CalibrateChannelGainResultsValues(Channel.Channel2, MeasurementAlgorithm.AudioFrequency, arguments, scpiDevice);
    }

    internal static void CalibrateChannelGainResultsChannel2RfValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        CalibrateChannelGainResultsValues(Channel.Channel2, MeasurementAlgorithm.RadioFrequency, arguments, scpiDevice);
    }

    /// <summary>
    /// The attributes supply the node and command names; the method body does not read them.
    /// </summary>
    [ScpiCalibrateNode("ACHighPass")]
    [ScpiCommand("Frequency")]
    internal static void CalibrateACHighPassFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var frequency, double.MaxValue, 0, false, MeasurementUnits.Hertz))
        {
            // The frequency must be at least 0 Hz.
            scpiDevice.ACHighPassCalibration.Frequency = frequency;
        }
    }

    [ScpiCalibrateNode("ACHighPass")]
    [ScpiCommand("Execute")]
    internal static void CalibrateACHighPassExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessCalibrator(scpiDevice))
        {
            // Takes no arguments and needs calibrator access.
            scpiDevice.ACHighPassCalibration.PerformExecuteAsOpc();
        }
    }

    [ScpiCalibrateNode("VReference", "Results")]
    [ScpiCommand("Deviation")]
    internal static void CalibrateVReferenceResultsDeviation(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateVReferenceResultsDeviation))
            && ParameterChecker.TryCheckForNumericValue(scpiDevice, arguments[0], out var deviation, 0.127, -0.128, false))
        {
            scpiDevice.ReferenceVoltageCalibration.Results.Deviation = deviation;
        }
    }

    internal static void CalibrateSourceDcCompensationFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var frequency, false, MeasurementUnits.Hertz)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceDcCompensationFrequency)))
        {
            // The frequency is parsed before the device-type check, so a parse error is reported
            // first.
            scpiDevice.OutputDcCalibration.Frequency = frequency;
        }
    }

    internal static void CalibrateSourceDcCompensationExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceDcCompensationExecute))
            && ParameterChecker.TryCheckForValueWithUnits(scpiDevice, arguments[0], out var dcShift, false, MeasurementUnits.Volt))
        {
            // The offset is computed from the given shift before the execute step is started.
            scpiDevice.OutputDcCalibration.CalculateDcCalibrationOffset(dcShift);
            scpiDevice.OutputDcCalibration.PerformExecuteAsOpc();
        }
    }

    internal static void CalibrateSourceDcCompensationFineAdjustExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceDcCompensationFineAdjustExecute)))
        {
            // Takes no arguments; needs calibrator access and an IsBode500 device.
            scpiDevice.OutputDcCalibration.PerformFineAdjustExecuteAsOpc();
        }
    }

    internal static void CalibrateSourceDcCompensationOffsetSet(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateSourceDcCompensationOffsetSet)))
        {
            // Same checks as the fine-adjust command; only the triggered step differs.
            scpiDevice.OutputDcCalibration.PerformSetAsOpc();
        }
    }

    internal static void CalibrateDetectorOffsetExecute(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0) && AccessChecker.CanAccessCalibrator(scpiDevice) && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateDetectorOffsetExecute)))
        {
            // Takes no arguments; needs calibrator access and a Bode500 device.
            scpiDevice.DetectorOffsetCalibration.PerformExecuteAsOpc();
        }
    }
    /// <summary>
    /// Shared by the AF and RF wrappers: three numeric values and the algorithm go to the
    /// conversion-factor calculation.
    /// </summary>
    private static void CalibrateChannelGainCorrectionFactorExecute(MeasurementAlgorithm algorithm, string[] arguments, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 3)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsBodeDevice(scpiDevice, nameof(CalibrateChannelGainCorrectionFactorExecute))
            && ParameterChecker.TryCheckForNumericValues(scpiDevice, arguments, out var tableFunction))
        {
            scpiDevice.ChannelGainCalibration.PerformCalculateConversionFactorExecuteAsOpc(algorithm, tableFunction[0], tableFunction[1], tableFunction[2]);
        }
    }

    /// <summary>
    /// IsBode500 devices are rejected before the value is parsed as an unsigned integer for the
    /// given channel.
    /// </summary>
    private static void CalibrateOffsetChannelAdc(ushort channel, string[] arguments, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.OffsetAdcCalibrationNotSupported)
            && ParameterChecker.TryCheckForUnsignedInteger(scpiDevice, arguments[0], out var value))
        {
            scpiDevice.OffsetCalibration.Results.WriteAdcValue(channel, value);
        }
    }

    private static void CalibrateOffsetChannelMultiplier(ushort channel, string[] arguments, ScpiDevice scpiDevice)
    {
        if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 1)
            && AccessChecker.CanAccessCalibrator(scpiDevice)
            && AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.OffsetAdcCalibrationNotSupported)
            && ParameterChecker.TryCheckForUnsignedInteger(scpiDevice, arguments[0], out var value))
        {
            // Same checks as the ADC helper; the value is written as the channel's multiplier.
            scpiDevice.OffsetCalibration.Results.WriteMultiplierValue(channel, value);
        }
    }
    #endregion
}
