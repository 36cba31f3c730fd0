/*
 * Query handlers for calibration SCPI commands. Each one checks the argument count, access rights
 * and device type through ParameterChecker and AccessChecker, then reads a value from one of the
 * device's calibration objects and encodes it with FormatAscii. When a check fails, most handlers
 * return an empty byte array. Gain-calibration queries choose the RF or audio result set from the
 * measurement algorithm, and the internal or external path from the position in a tuple.
 * SwitchMapping is a static table that pairs engine getter names with switch names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

public static partial class QueryMethods
{
    /// <summary>
    /// Any mode other than ClassicI0 reads the RF correction factors, and ClassicI0 reads the audio
    /// ones. In the chosen result, Item2 holds the internal path and Item1 the external path, each
    /// as a (channel 1, channel 2) tuple. For example, ClassicI0 with internalPath true and
    /// Channel2 returns AudioFrequencyCorrectionFactors.Item2.Item2.
    /// </summary>
    private static byte[] CalibrateChannelGainResultsCfactor(bool internalPath, Channel channel, MeasurementAlgorithm mode, string[] arguments, ScpiDevice scpiDevice)
    {
        // The checks run in order (argument count, calibrator access, Bode 500 device), and the
        // first one that fails ends the query with an empty array.
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)) return [];
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return [];
        if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateChannelGainResultsCfactor))) return [];

        var results = mode != MeasurementAlgorithm.ClassicI0 ? scpiDevice.ChannelGainCalibration.Results.RadioFrequencyCorrectionFactors : scpiDevice.ChannelGainCalibration.Results.AudioFrequencyCorrectionFactors;
        var (correctionFactorChannel1, correctionFactorChannel2) = internalPath ? results.Item2 : results.Item1;

        return FormatAscii(channel == Channel.Channel1 ? correctionFactorChannel1 : correctionFactorChannel2);
    }

    /// <summary>
    /// Uses the same RF/audio choice and the same Item2 = internal, Item1 = external layout as the
    /// correction factors. Here, though, each dictionary entry carries its own pair of path tuples,
    /// so the result is one value per key.
    /// </summary>
    private static byte[] CalibrateChannelGainResultsFrequencyResponse(bool internalPath, Channel channel, MeasurementAlgorithm mode, string[] arguments, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)) return [];
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return [];
        if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateChannelGainResultsFrequencyResponse))) return [];

        var results = mode != MeasurementAlgorithm.ClassicI0 ? scpiDevice.ChannelGainCalibration.Results.RadioFrequencyRespondValues :  scpiDevice.ChannelGainCalibration.Results.AudioFrequencyRespondValues;
        if (internalPath)
        {
            // Sorting by key puts the values in ascending key order, so the output does not depend
            // on the dictionary's enumeration order. Only the requested channel's value is taken
            // from the internal tuple of each entry.
            var freqResp = results
                                        .OrderBy(kv => kv.Key)
                                        .Select(kv => channel == Channel.Channel1 ? kv.Value.Item2.Item1 : kv.Value.Item2.Item2)
                                        .ToArray();
            return FormatAscii(freqResp, false);
        }
        else
        {
            // Same projection for the external path, using Item1 of each entry.
            var freqResp = results
                                            .OrderBy(kv => kv.Key)
                                            .Select(kv => channel == Channel.Channel1 ? kv.Value.Item1.Item1 : kv.Value.Item1.Item2)
                                            .ToArray();
            return FormatAscii(freqResp, false);
        }
    }

    /// <summary>
    /// Available only on Bode 100 devices.
    /// </summary>
    private static byte[] CalibrateVReferenceExternalMeasure(Channel channel, string[] arguments, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return [];
        if (!AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateVReferenceExternalMeasure))) return [];

        var vref = scpiDevice.ReferenceVoltageCalibration.MeasureExternal(channel);
        // A NaN measurement yields null, not an empty array; any other value is formatted as a
        // single number.
        return double.IsNaN(vref) ? null : FormatAscii(vref);
    }

    /// <summary>
    /// MeasureInternal returns either a pair or null. Null ends the query with an empty array, and
    /// a pair is written as two values in Item1, Item2 order.
    /// </summary>
    private static byte[] CalibrateVReferenceInternalMeasure(Channel channel, string[] arguments, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return [];
        if (!AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateVReferenceInternalMeasure))) return [];

        var vrefResult = scpiDevice.ReferenceVoltageCalibration.MeasureInternal(channel);
        if (vrefResult is null) return [];
        var vref = new double[] { vrefResult.Item1, vrefResult.Item2 };
        return FormatAscii(vref,false);
    }

    #region Offset Results

    /// <summary>
    /// Unlike the gain queries, the offset queries check calibrator access before the argument
    /// count. They reject Bode 500 devices with the OffsetAdcCalibrationNotSupported message.
    /// </summary>
    private static byte[] CalibrateOffsetChannel(ushort channel, string[] arguments, ScpiDevice scpiDevice)
    {
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return [];
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)) return [];
        if (!AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.OffsetAdcCalibrationNotSupported)) return [];

        var value = scpiDevice.OffsetCalibration.Results.Offset(channel);
        
        return FormatAscii(value);
    }

    private static byte[] CalibrateOffsetChannelAdc(ushort channel, string[] arguments, ScpiDevice scpiDevice)
    {
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return [];
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)) return [];
        if (!AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.OffsetAdcCalibrationNotSupported)) return [];

        // The ADC value is read for the channel number passed in.
        var value = scpiDevice.OffsetCalibration.Results.ReadAdcValue(channel);

        // The cast to ulong selects the ulong FormatAscii overload for this value.
        return FormatAscii((ulong)value);
    }

    private static byte[] CalibrateOffsetChannelMultiplier(ushort channel,string[] arguments, ScpiDevice scpiDevice)
    {
        if (!AccessChecker.CanAccessCalibrator(scpiDevice)) return [];
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)) return [];
        if (!AccessChecker.TryCheckIsNoBode500Device(scpiDevice, ErrorMessages.OffsetAdcCalibrationNotSupported)) return [];
        
        // The multiplier goes through the same ulong overload as the ADC value.
        var value = scpiDevice.OffsetCalibration.Results.ReadMultiplierValue(channel);

        return FormatAscii((ulong)value);
    }

    #endregion
    
    /// <summary>
    /// Requires standard-command access rather than calibrator access, and reads stored data for
    /// the given mode and type.
    /// </summary>
    private static byte[] GetCalibrationData(CalibrationMode mode, CalibrationType type, string[] arguments, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return [];

        var calibrationData = scpiDevice.ReadCalibrationData(mode, type);
        
        // Both a null and an empty result add a NoData QueryError to the device's error queue
        // before returning an empty array, so the client can tell that nothing was stored.
        if (calibrationData is null || !calibrationData.Any())
        {
            scpiDevice.AddError(new ScpiErrors.QueryError(ErrorMessages.NoData));
            return [];
        }
        
        return FormatAscii(calibrationData);
    }

    /// <summary>
    /// Follows the same pattern as GetCalibrationData, but reads the frequency list for the mode.
    /// </summary>
    private static byte[] GetCalibrationFrequencies(CalibrationMode mode, string[] arguments, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice)) return [];

        var frequencies = scpiDevice.ReadCalibrationFrequencies(mode);

        // A missing or empty frequency list is reported the same way, as a NoData QueryError plus
        // an empty array.
        if (frequencies is null || !frequencies.Any())
        {
            scpiDevice.AddError(new ScpiErrors.QueryError(ErrorMessages.NoData));
            return [];
        }
        
        return FormatAscii(frequencies, false);
    }

    #region Private Class

    /// <summary>
    /// Holds 18 entries, one per engine getter name. The default string comparer is used, so
    /// lookups are case-sensitive and must match the getter names exactly.
    /// </summary>
    private static readonly IDictionary<string, string> SwitchMapping = new Dictionary<string, string>
    {
        {"GetEngineChannel1AttenuationFirst10Decibel", "Channel1Attenuator10dB1"},
        {"GetEngineChannel1AttenuationSecond10Decibel", "Channel1Attenuator10dB2"},
        {"GetEngineChannel1Attenuation20Decibel", "Channel1Attenuator20dB"},

        {"GetEngineChannel2AttenuationFirst10Decibel", "Channel2Attenuator10dB1"},
        {"GetEngineChannel2AttenuationSecond10Decibel", "Channel2Attenuator10dB2"},
        {"GetEngineChannel2Attenuation20Decibel", "Channel2Attenuator20dB"},

        {"GetEngineChannel1DirectCurrent", "Channel1DC"},
        {"GetEngineChannel2DirectCurrent", "Channel2DC"},
        
        {"GetEngineChannel1ImpedanceBridge", "Channel1ImpedanceBridge"},
        {"GetEngineChannel2ImpedanceBridge", "Channel2ImpedanceBridge"},
        
        {"GetEngineChannel1On", "Channel1On"},
        {"GetEngineChannel2On", "Channel2On"},
        
        {"GetEngineChannel1Resistor50Ohm", "Channel1Resistor50Ohm"},
        {"GetEngineChannel2Resistor50Ohm", "Channel2Resistor50Ohm"},
        
        {"GetEngineMeasureDetectorSignals", "MeasureDetectorSignals"},
        {"GetEngineMeasureRFSignals", "MeasureRFSignals"},
        {"GetEngineCommonIn", "CommonIn"},
        {"GetEngineDdsPowerOn", "DdsPowerOn"},
    };

    #endregion
}
