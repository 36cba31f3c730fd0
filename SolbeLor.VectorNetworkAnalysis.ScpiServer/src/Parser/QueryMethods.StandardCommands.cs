/*
 * Answers read-only SCPI queries. Every method takes the parsed arguments, the optional channel
 * and trace numbers and the ScpiDevice, and returns the reply as a byte array. Standard queries
 * first pass the argument-count check, then ask AccessChecker whether standard commands are
 * allowed, and return an empty array when they are not; a few also add the TryCheckIsBode500Device
 * gate. Values come from the device or its DeviceSettings. Numbers go through FormatAscii or
 * FormatReal, and enum settings are turned back into command text through the maps in
 * DictionaryEntries. The single-board test queries use CanAccessSingleBoardTests instead and read
 * raw engine values by definition name.
 */
using System;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.Embedded.Helper;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

public static partial class QueryMethods
{
    #region GetCommands
    /// <summary>
    /// Reports the gain of channel 2 as ASCII. When standard-command access is refused, GetGain is
    /// never called and the reply is empty.
    /// </summary>
    internal static Byte[] GetGainChannel2(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        // Both bounds are 0, so any argument after the query header is outside the allowed range.
        // Every standard query below opens with this same pair of steps, checking the argument
        // count first and access second.
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);

        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }

        var result = scpiDevice.GetGain(2);
        return FormatAscii(result);
    }

    /// <summary>
    /// Reads the termination of channel 1 and maps it back to its command text with
    /// TerminationDictionaryInverse. That text is then ASCII-encoded directly, so the reply is
    /// exactly the dictionary string and FormatAscii is not involved.
    /// </summary>
    internal static Byte[] GetInputImpedanceChannel1(string[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }

        return System.Text.Encoding.ASCII.GetBytes(DictionaryEntries.TerminationDictionaryInverse[scpiDevice.GetTermination(1)]);
    }

    /// <summary>
    /// Same as GetInputImpedanceChannel1, but asks the device for the termination of channel 2.
    /// </summary>
    internal static Byte[] GetInputImpedanceChannel2(string[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }

        return System.Text.Encoding.ASCII.GetBytes(DictionaryEntries.TerminationDictionaryInverse[scpiDevice.GetTermination(2)]);
    }

    /// <summary>
    /// The sweep-frequency limits are read from properties on ScpiDevice itself. GetStartFrequency
    /// and GetStopFrequency read the configured values from DeviceSettings instead.
    /// </summary>
    internal static Byte[] GetMaximumFrequency(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return FormatAscii(scpiDevice.MaximumSweepFrequency);
    }

    internal static Byte[] GetMinimumFrequency(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return FormatAscii(scpiDevice.MinimumSweepFrequency);
    }

    /// <summary>
    /// The source power limits come from MaximumSourcePower and MinimumSourcePower on the device,
    /// each formatted as a single ASCII number.
    /// </summary>
    internal static Byte[] GetMaximumPower(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return FormatAscii(scpiDevice.MaximumSourcePower);
    }

    internal static Byte[] GetMinimumPower(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }

        return FormatAscii(scpiDevice.MinimumSourcePower);
    }

    /// <summary>
    /// MaximumPoints is a device property. The configured point count comes from
    /// DeviceSettings.NumberOfPoints in GetNumberOfMeasurementPoints.
    /// </summary>
    internal static Byte[] GetMaximumPoints(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return FormatAscii(scpiDevice.MaximumPoints);
    }

    internal static Byte[] GetNominalImpedance(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }

        return FormatAscii(scpiDevice.NominalImpedance);
    }

    /// <summary>
    /// Reports the point count currently set in DeviceSettings, not the device maximum that
    /// GetMaximumPoints returns.
    /// </summary>
    internal static Byte[] GetNumberOfMeasurementPoints(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }

        return FormatAscii(scpiDevice.DeviceSettings.NumberOfPoints);
    }

    /// <summary>
    /// Reports the single SourceLevel value. The shaped per-frequency levels are served by
    /// GetOutputLevels.
    /// </summary>
    internal static Byte[] GetOutputLevel(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }

        return FormatAscii(scpiDevice.SourceLevel);
    }

    /// <summary>
    /// Returns the whole ShapedLevels array as one ASCII reply. A null or empty array gives an
    /// empty reply and queues a NoData QueryError on the device instead.
    /// </summary>
    internal static Byte[] GetOutputLevels(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);

        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        // The null-conditional makes the comparison false when ShapedLevels is null. For example,
        // null?.Length is null and null > 0 is false, so null and length 0 both fall through to
        // the error.
        if (scpiDevice.DeviceSettings.ShapedLevels?.Length > 0)
        {
            return FormatAscii(scpiDevice.DeviceSettings.ShapedLevels, false);
        }
        
        // The error is recorded on the device rather than returned, so the caller still receives
        // the empty array on the next line.
        scpiDevice.AddError(new QueryError(ErrorMessages.NoData));
        return Array.Empty<Byte>();
    }

    internal static Byte[] GetOutputLevelPoints(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        // Reports how many shaped levels there are. The ?? turns a null array into 0, so this
        // query always answers, and it answers 0 exactly when GetOutputLevels would report NoData.
        return FormatAscii(scpiDevice.DeviceSettings.ShapedLevels?.Length ?? 0);
    }

    /// <summary>
    /// Mirror of GetOutputLevels for ShapedFrequencies, with the same null-or-empty rule and the
    /// same NoData error.
    /// </summary>
    internal static Byte[] GetOutputLevelFrequencies(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);

        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        if (scpiDevice.DeviceSettings.ShapedFrequencies?.Length > 0)
        {
            return FormatAscii(scpiDevice.DeviceSettings.ShapedFrequencies, false);
        }
        
        scpiDevice.AddError( new QueryError(ErrorMessages.NoData));
        return Array.Empty<Byte>();
    }

    internal static Byte[] GetOutputLevelFrequencyPoints(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        // A null ShapedFrequencies counts as 0, matching GetOutputLevelPoints.
        return FormatAscii(scpiDevice.DeviceSettings.ShapedFrequencies?.Length ?? 0);
    }

    /// <summary>
    /// Maps the PowerMode setting to its command keyword through PowerModeDictionaryReverse and
    /// sends that keyword as ASCII.
    /// </summary>
    internal static Byte[] GetOutputLevelMode(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return System.Text.Encoding.ASCII.GetBytes(DictionaryEntries.PowerModeDictionaryReverse[scpiDevice.DeviceSettings.PowerMode]);
    }

    internal static Byte[] GetPowerAutoOff(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        // The boolean is sent as the integer 1 for true and 0 for false. GetTriggerContinuesMode
        // uses the same encoding.
        var result = scpiDevice.PowerAutoOff ? 1 : 0;
        return FormatAscii(result);
    }

    internal static Byte[] GetReceiverBandwidth(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }

        return FormatAscii(scpiDevice.ReceiverBandwidth);
    }

    /// <summary>
    /// Maps the ResultsFormat setting through ResultsDictionaryInverse. This setting is separate
    /// from DataTransmissionFormat, which chooses the encoding in the read commands below.
    /// </summary>
    internal static Byte[] GetResultsFormat(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return System.Text.Encoding.ASCII.GetBytes(DictionaryEntries.ResultsDictionaryInverse[scpiDevice.DeviceSettings.ResultsFormat]);
    }

    /// <summary>
    /// Start and stop come from DeviceSettings, so they reflect the configured sweep rather than
    /// the MinimumSweepFrequency and MaximumSweepFrequency properties.
    /// </summary>
    internal static Byte[] GetStartFrequency(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return FormatAscii(scpiDevice.DeviceSettings.StartFrequency);
    }

    internal static Byte[] GetStopFrequency(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return FormatAscii(scpiDevice.DeviceSettings.StopFrequency);
    }

    /// <summary>
    /// SweepTime is read from the device, not from DeviceSettings, and formatted as one ASCII
    /// number.
    /// </summary>
    internal static Byte[] GetSweepTime(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
    
        return FormatAscii(scpiDevice.SweepTime);
    }

    /// <summary>
    /// Maps DeviceSettings.SweepMode to its keyword through SweepModeDictionaryReverse.
    /// </summary>
    internal static Byte[] GetSweepType(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return System.Text.Encoding.ASCII.GetBytes(DictionaryEntries.SweepModeDictionaryReverse[scpiDevice.DeviceSettings.SweepMode]);
    }
    
    /// <summary>
    /// Adds a third gate, TryCheckIsBode500Device with false as its second argument. Because of
    /// this order, access is checked before device type, and either failure ends the query with an
    /// empty reply.
    /// </summary>
    internal static Byte[] GetPathSwitchSettlingTime(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, false, nameof(GetPathSwitchSettlingTime)))
        {
            return Array.Empty<Byte>();
        }

        return FormatAscii(scpiDevice.PathSwitchSettlingTime);
    }
    
    /// <summary>
    /// Reads the sensor temperatures only after both gates pass. An empty result gives an empty
    /// reply without queuing an error, unlike GetOutputLevels.
    /// </summary>
    internal static Byte[] GetSensorTemperatures(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, false, nameof(GetSensorTemperatures)))
        {
            return Array.Empty<Byte>();
        }
        
        // ReadSensorTemperatures is called on every successful query, so each request triggers a
        // new read on the device.
        var result = scpiDevice.ReadSensorTemperatures();
        if (result.Length == 0)
        {
            return Array.Empty<Byte>();
        }

        return FormatAscii(result, false);
    }
    
    internal static Byte[] GetTriggerContinuesMode(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        var result = scpiDevice.IsTriggerInContinuesMode ? 1 : 0;
        return FormatAscii(result);
    }

    /// <summary>
    /// Maps the device's TriggerSource to its keyword through TriggerSourceDictionaryReverse.
    /// </summary>
    internal static Byte[] GetTriggerSource(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return System.Text.Encoding.ASCII.GetBytes(DictionaryEntries.TriggerSourceDictionaryReverse[scpiDevice.TriggerSource]);
    }

    /// <summary>
    /// The Z queries map DeviceSettings.ZMethod and DeviceSettings.ImpedanceMeasurement through
    /// their own reverse dictionaries and send the keyword as ASCII.
    /// </summary>
    internal static Byte[] GetZMethod(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return System.Text.Encoding.ASCII.GetBytes(DictionaryEntries.ZMethodsDictionaryReverse[scpiDevice.DeviceSettings.ZMethod]);
    }

    internal static Byte[] GetZParameter(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        return System.Text.Encoding.ASCII.GetBytes(DictionaryEntries.ImpedanceDictionaryReverse[scpiDevice.DeviceSettings.ImpedanceMeasurement]);
    }
    #endregion
    
    #region ReadCommands
    /// <summary>
    /// Returns the formatted measurement results in the encoding chosen by
    /// DeviceSettings.DataTransmissionFormat. An empty result array ends the query with an empty
    /// reply before the format is looked at.
    /// </summary>
    internal static Byte[] ReadFormattedData(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);

        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        
        var measurementData = scpiDevice.GetFormattedResultData();
        if (measurementData.Length == 0)
        {
            return Array.Empty<Byte>();
        }

        Byte[] data;

        // Ascii produces text, while Real and Real32 both go to FormatReal and differ only in the
        // flag passed: true for Real, false for Real32. Any other enum value gives an empty reply
        // without an error.
        switch (scpiDevice.DeviceSettings.DataTransmissionFormat)
        {
            case DataTransmissionFormats.Ascii:
                data = FormatAscii(measurementData, false);
                break;

            case DataTransmissionFormats.Real:
                data = FormatReal(measurementData, true);
                break;

            case DataTransmissionFormats.Real32:
                data = FormatReal(measurementData, false);
                break;
            
            default:
                data = Array.Empty<Byte>();
                break;
        }

        return data;
    }
    
    /// <summary>
    /// Uses the same encoding switch as ReadFormattedData, applied to the measurement frequencies.
    /// Here there is no empty-array check, so an empty list still reaches the chosen formatter.
    /// </summary>
    internal static Byte[] ReadMeasurementFrequencies(String[] arguments, UInt32? channel, UInt32? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
        {
            return Array.Empty<Byte>();
        }
        var measurementFrequencies = scpiDevice.GetMeasurementFrequencies();
        Byte[] data;

        // Keep this switch in step with the one in ReadFormattedData, so that data and frequencies
        // are always encoded the same way for a given format.
        switch (scpiDevice.DeviceSettings.DataTransmissionFormat)
        {
            case DataTransmissionFormats.Ascii:
                data = FormatAscii(measurementFrequencies, false);
                break;

            case DataTransmissionFormats.Real:
                data = FormatReal(measurementFrequencies, true);
                break;

            case DataTransmissionFormats.Real32:
                data = FormatReal(measurementFrequencies, false);
                break;
            
            default:
                data = Array.Empty<Byte>();
                break;
        }

        return data;
    }
    #endregion
    
    #region SingleBoardTestMethods
    /// <summary>
    /// Single-board test query that returns three engine levels as one ASCII list. Its checks are
    /// joined with ||, so evaluation stops at the first failure: argument count, then device type
    /// (with true as the second argument), then single-board access. Any failure gives an empty
    /// reply.
    /// </summary>
    internal static byte[] GetEngineLevels(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)
            || !AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(GetEngineLevels))
            || !AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }

        // The three tuple values are repacked into an array so they are formatted in the order c1,
        // c2, c3.
        var (c1, c2, c3) = scpiDevice.EngineMeasureLevels();
        return FormatAscii(new[] { c1, c2, c3 });
    }
    
    /// <summary>
    /// Uses the same three-step gate chain as GetEngineLevels, then reports the single reading
    /// returned by EngineMeasureFrequencyReferenceInput.
    /// </summary>
    internal static byte[] GetEngineFrequencyReferenceInputState(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)
            || !AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(GetEngineFrequencyReferenceInputState))
            || !AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }

        var result = scpiDevice.EngineMeasureFrequencyReferenceInput();
        return FormatAscii(result);
    }
    
    /// <summary>
    /// Checks only the argument count and single-board access, with no device-type gate. It reads
    /// the boolean definition named Calibration50Ohm and reports it as 1 or 0.
    /// </summary>
    internal static byte[] GetEngine50Ohms(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }
        
        var result = scpiDevice.ReadSingleBoardCommandDefinition<bool>("Calibration50Ohm") ? 1 : 0;
        return FormatAscii(result);
    }
    
    /// <summary>
    /// This query and the Open and DC variants below differ only in the definition name passed to
    /// ReadSingleBoardCommandDefinition.
    /// </summary>
    internal static byte[] GetEngineShort(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);

        if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }
        
        var result = scpiDevice.ReadSingleBoardCommandDefinition<bool>("CalibrationShort") ? 1 : 0;
        return FormatAscii(result);
    }
    
    internal static byte[] GetEngineOpen(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }
        
        var result = scpiDevice.ReadSingleBoardCommandDefinition<bool>("CalibrationOpen") ? 1 : 0;
        return FormatAscii(result);
    }
    
    internal static byte[] GetEngineDirectCurrent(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);

        if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }
        
        var result = scpiDevice.ReadSingleBoardCommandDefinition<bool>("CalibrationDC") ? 1 : 0;
        return FormatAscii(result);
    }
    
    /// <summary>
    /// Reads the raw SourceAttenuator value as a ushort and converts it with
    /// ConvertFromDeviceSourceAttenuation. The result type requested from that conversion depends
    /// on IsBode500.
    /// </summary>
    internal static byte[] GetEngineSourceAttenuation(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }
        
        var sourceAttenuator = scpiDevice.ReadSingleBoardCommandDefinition<ushort>("SourceAttenuator");

        // For IsBode500 devices the conversion yields a double array, which is formatted as a
        // list. For other devices it yields one double, which is formatted as a single value.
        if (scpiDevice.IsBode500)
        {
            var attenuation = ParameterChecker.ConvertFromDeviceSourceAttenuation<double[]>(sourceAttenuator);
            return FormatAscii(attenuation, false);
        }
        else
        {
            var attenuation = ParameterChecker.ConvertFromDeviceSourceAttenuation<double>(sourceAttenuator);
            return FormatAscii(attenuation);
        }
        
    }
    
    /// <summary>
    /// Reads SourceDdsDacSignalLevel as a ushort.
    /// </summary>
    internal static byte[] GetEngineDacSignalLevel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }
        
        var dacSignalLevel = scpiDevice.ReadSingleBoardCommandDefinition<ushort>("SourceDdsDacSignalLevel");
        // The ushort is widened to int before formatting, so the reply is a plain integer.
        return FormatAscii((int)dacSignalLevel);
    }
    
    /// <summary>
    /// Reads SourceDdsFrequency as a ulong and formats it directly, with no scaling.
    /// </summary>
    internal static byte[] GetEngineSourceDdsFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }
        
        var dacSourceFrequency = scpiDevice.ReadSingleBoardCommandDefinition<ulong>("SourceDdsFrequency");
        return FormatAscii(dacSourceFrequency);
    }
    
    /// <summary>
    /// Uses the dedicated ReadEngineLocalOscillatorFrequency call rather than a definition name,
    /// but keeps the same argument and access gates.
    /// </summary>
    internal static byte[] GetEngineLocalOscillatorFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }
        
        var localOscillatorFrequency = scpiDevice.ReadEngineLocalOscillatorFrequency();
        return FormatAscii(localOscillatorFrequency);
    }
    
    /// <summary>
    /// Reads the SourceDdsMultiplier flag as a bool.
    /// </summary>
    internal static byte[] GetEngineSourceDdsMultiplier(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
        
        if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
        {
            return Array.Empty<byte>();
        }
        
        // The flag is passed through ToInteger before formatting, so the reply is numeric rather
        // than boolean text.
        var frequencyMultiplicationEnabled = scpiDevice.ReadSingleBoardCommandDefinition<bool>("SourceDdsMultiplier").ToInteger();
        return FormatAscii(frequencyMultiplicationEnabled);
    }
    #endregion
}
