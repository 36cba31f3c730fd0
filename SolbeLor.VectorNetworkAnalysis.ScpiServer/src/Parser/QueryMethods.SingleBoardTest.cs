/*
 * Query handlers for single-board engine tests and calibration read-outs, each turning a device
 * reading into the byte payload sent back as a SCPI reply. Each handler first checks the argument
 * count and the caller's access level through ParameterChecker and AccessChecker, then reads from
 * the ScpiDevice and passes the value to one of the FormatAscii or FormatReal overloads. Switch
 * queries all go through GetEngineSwitches, which maps the handler's name to a command-definition
 * property through SwitchMapping. Refused requests yield an empty array, while some calibration
 * queries yield null when there is no data. The C# type of the value decides which formatter
 * overload runs and so fixes the text form of the reply.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeLor.BaseMidLayer;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common;
using SolbeLor.VectorNetworkAnalysis.Communication.Client;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

using System.Runtime.CompilerServices;
using System;
using System.Globalization;
using System.Numerics;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    public static partial class QueryMethods
    {
        #region Internal Methods

        #region Engine

        #region "SINGLE BOARD COMMAND DEFINITION"

        /// <summary>
        /// Public handlers share one signature; none in this file reads channel or trace. This one
        /// returns the engine source frequency in exponent notation.
        /// </summary>
        internal static byte[] GetEngineSourceFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Zero minimum and zero maximum arguments: the query takes no parameters. The return
            // value is not consulted; only the access check below decides whether a value is sent.
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            // Without single-board test access the reply is an empty payload rather than a value.
            if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                return new byte[0];
            }

            // A double here selects FormatAscii(double), so e.g. 1500.0 goes out as "1.5E+03".
            var frequency = scpiDevice.ReadEngineSourceFrequency();
            return FormatAscii(frequency);
        }

        /// <summary>
        /// Reads the SourceDeviceFrequency property of the command definition by name, typed as
        /// double, unlike the dedicated reader used by GetEngineSourceFrequency.
        /// </summary>
        internal static byte[] GetEngineSourceDeviceFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                return new byte[0];
            }

            // The property name comes from nameof, so renaming the ICommandDefinition member keeps
            // this lookup string in step.
            var frequency = scpiDevice.ReadSingleBoardCommandDefinition<double>(nameof(ICommandDefinition.SourceDeviceFrequency));
            return FormatAscii(frequency);
        }

        /// <summary>
        /// Returns the device serial number as raw ASCII bytes, without number formatting.
        /// </summary>
        internal static byte[] GetEngineSerial(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                return new byte[0];
            }

            // Characters outside ASCII become '?' under Encoding.ASCII.
            return Encoding.ASCII.GetBytes(scpiDevice.SerialNumber);
        }

        /// <summary>
        /// Each switch handler passes its own name explicitly; GetEngineSwitches uses that name as
        /// the key into SwitchMapping, so the method name and the mapping key must stay identical.
        /// </summary>
        internal static byte[] GetEngineChannel1AttenuationFirst10Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel1AttenuationFirst10Decibel));
        }

        internal static byte[] GetEngineChannel1AttenuationSecond10Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel1AttenuationSecond10Decibel));
        }

        internal static byte[] GetEngineChannel1Attenuation20Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel1Attenuation20Decibel));
        }

        internal static byte[] GetEngineChannel2AttenuationFirst10Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel2AttenuationFirst10Decibel));
        }

        internal static byte[] GetEngineChannel2AttenuationSecond10Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel2AttenuationSecond10Decibel));
        }

        internal static byte[] GetEngineChannel2Attenuation20Decibel(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel2Attenuation20Decibel));
        }

        internal static byte[] GetEngineChannel1DirectCurrent(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel1DirectCurrent));
        }

        internal static byte[] GetEngineChannel2DirectCurrent(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel2DirectCurrent));
        }

        internal static byte[] GetEngineChannel1ImpedanceBridge(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel1ImpedanceBridge));
        }

        internal static byte[] GetEngineChannel2ImpedanceBridge(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel2ImpedanceBridge));
        }

        internal static byte[] GetEngineChannel1On(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel1On));
        }

        internal static byte[] GetEngineChannel2On(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel2On));
        }

        internal static byte[] GetEngineChannel1Resistor50Ohm(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel1Resistor50Ohm));
        }

        internal static byte[] GetEngineChannel2Resistor50Ohm(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineChannel2Resistor50Ohm));
        }

        internal static byte[] GetEngineMeasureDetectorSignals(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineMeasureDetectorSignals));
        }

        internal static byte[] GetEngineMeasureRFSignals(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineMeasureRFSignals));
        }

        internal static byte[] GetEngineCommonIn(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineCommonIn));
        }

        internal static byte[] GetEngineDdsPowerOn(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetEngineSwitches(arguments, scpiDevice, nameof(GetEngineDdsPowerOn));
        }
        #endregion

        /// <summary>
        /// Reads the command index without an argument or access check, unlike the handlers above.
        /// </summary>
        internal static byte[] GetEngineCommandIndex(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            var value = scpiDevice.ReadSingleBoardCommandDefinition<ushort>(nameof(ICommandDefinition.CommandIndex));
            // The ushort is cast to int so the integer overload runs and the index prints as plain
            // digits, e.g. 7 rather than "7.0E+00".
            return FormatAscii((int)value);
        }

        /// <summary>
        /// Reads the command time as uint from the command definition.
        /// </summary>
        internal static byte[] GetEngineCommandTime(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            var value = scpiDevice.ReadSingleBoardCommandDefinition<uint>(nameof(ICommandDefinition.CommandTime));
            // Widening to ulong selects the ulong overload; without the cast, overload resolution
            // would still have to choose among the numeric and Complex formatters.
            return FormatAscii((ulong)value);
        }

        /// <summary>
        /// Intermediate frequency is read by property name as a double and sent in exponent
        /// notation.
        /// </summary>
        internal static byte[] GetEngineIntermediateFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                return new byte[0];
            }

            var intermediateFrequency = scpiDevice.ReadSingleBoardCommandDefinition<double>(nameof(ICommandDefinition.IntermediateFrequency));
            return FormatAscii(intermediateFrequency);
        }

        /// <summary>
        /// Output level as peak-to-peak voltage, through a dedicated device reader.
        /// </summary>
        internal static byte[] GetEngineOutputLevelVpp(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                return new byte[0];
            }

            // Sent through the single-double formatter, e.g. 0.5 becomes "5.0E-01".
            var outputLevelVpp = scpiDevice.ReadEngineOutputLevelVpp();
            return FormatAscii(outputLevelVpp);
        }

        /// <summary>
        /// Output level in dBm; a negative level keeps its sign, e.g. -10.0 becomes "-1.0E+01".
        /// </summary>
        internal static byte[] GetEngineOutputLevelDBm(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                return new byte[0];
            }

            var outputLevelDBm = scpiDevice.ReadEngineOutputLevelDBm();
            return FormatAscii(outputLevelDBm);
        }

        /// <summary>
        /// Trigger input frequency, allowed only when all three checks pass in order.
        /// </summary>
        internal static byte[] GetEngineTriggerInputFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // The && chain short-circuits: a wrong argument count stops before the device-type
            // check, and a failed device-type check stops before the access check.
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)
                    && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(GetEngineTriggerInputFrequency))
                    && AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                var frequency = scpiDevice.ReadEngineTriggerInputFrequency();
                // Casting to ulong selects the integer formatter, so the frequency goes out as
                // whole digits.
                return FormatAscii((ulong)frequency);
            }

            return new byte[0];
        }

        internal static byte[] GetEngineTriggerInputDutyCycle(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)
                    && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(GetEngineTriggerInputDutyCycle))
                    && AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                var dutyCycle = scpiDevice.ReadEngineTriggerInputDutyCycle();
                return FormatAscii((ulong)dutyCycle);
            }

            return new byte[0];
        }


        #endregion

        #region Calibration

        /// <summary>
        /// Returns the stored channel gain calibration values for one channel and one measurement
        /// algorithm. Access requires calibrator rights and passes only for a device accepted by
        /// TryCheckIsBode100Device.
        /// </summary>
        private static byte[] CalibrateChannelGainResultsValues(Channel channel, MeasurementAlgorithm mode, string[] arguments,
                                                                ScpiDevice scpiDevice)
        {
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)
                    && AccessChecker.CanAccessCalibrator(scpiDevice)
                    && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateChannelGainResultsValues)))
            {
                IList<double> values;
                // Audio and Radio each keep separate lists per channel; any Channel value other
                // than Channel1 selects the Channel2 list.
                if (mode == MeasurementAlgorithm.Audio)
                {
                    values = (channel == Channel.Channel1)
                                     ? scpiDevice.ChannelGainCalibration.Results.AudioFrequencyValuesChannel1
                                     : scpiDevice.ChannelGainCalibration.Results.AudioFrequencyValuesChannel2;
                }
                else if (mode == MeasurementAlgorithm.Radio)
                {
                    values = (channel == Channel.Channel1)
                                     ? scpiDevice.ChannelGainCalibration.Results.RadioFrequencyValuesChannel1
                                     : scpiDevice.ChannelGainCalibration.Results.RadioFrequencyValuesChannel2;
                }
                else
                {
                    // Any other algorithm yields an empty list, which then leads to a null reply
                    // below.
                    values = new double[0];
                }

                // A null or empty list returns null rather than an empty array; otherwise all
                // values are joined with the delimiter in the default exponent format.
                return (values != null && values.Any()) ? FormatAscii(values.ToArray()) : null;
            }

            return new byte[0];
        }

        /// <summary>
        /// Returns the frequency grid of the gain calibration for one algorithm. The check uses
        /// TryCheckIsBodeDevice, not the Bode100 check used for the values.
        /// </summary>
        private static byte[] CalibrateChannelGainResultsFrequencies(MeasurementAlgorithm mode, string[] arguments, ScpiDevice scpiDevice)
        {
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)
                    && AccessChecker.CanAccessCalibrator(scpiDevice)
                    && AccessChecker.TryCheckIsBodeDevice(scpiDevice, nameof(CalibrateChannelGainResultsFrequencies)))
            {
                IList<double> values;
                // The frequency lists are shared by both channels, so only the algorithm picks the
                // list.
                switch (mode)
                {
                    case MeasurementAlgorithm.Audio:
                        values = scpiDevice.ChannelGainCalibration.Results.AudioFrequencies;
                        break;
                    case MeasurementAlgorithm.Radio:
                        values = scpiDevice.ChannelGainCalibration.Results.RadioFrequencies;
                        break;
                    default:
                        values = new double[0];
                        break;
                }

                // The second argument true switches to IncreasedAccuracyFormatString for these
                // frequency values.
                return (values != null && values.Any()) ? FormatAscii(values.ToArray(), true) : null;
            }

            return new byte[0];
        }

        /// <summary>
        /// Triggers a single gain measurement on the given channel and returns the measured value.
        /// </summary>
        private static byte[] CalibrateChannelGainMeasure(Channel channel, MeasurementAlgorithm mode, string[] arguments, ScpiDevice scpiDevice)
        {
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0)
                    && AccessChecker.CanAccessCalibrator(scpiDevice)
                    && AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateChannelGainMeasure)))
            {
                // NaN serves as the "no result" marker so one test below covers both an unknown
                // algorithm and a NaN reading.
                double value;
                switch (mode)
                {
                    case MeasurementAlgorithm.Audio:
                        value = scpiDevice.ChannelGainCalibration.MeasureAudioFrequency(channel);
                        break;
                    case MeasurementAlgorithm.Radio:
                        value = scpiDevice.ChannelGainCalibration.MeasureRadioFrequency(channel);
                        break;
                    default:
                        // Unknown algorithms do not start any measurement.
                        value = double.NaN;
                        break;
                }

                // NaN produces a null reply; any other value goes out in exponent notation.
                return !double.IsNaN(value) ? FormatAscii(value) : null;
            }

            return new byte[0];
        }

        /// <summary>
        /// Sends the input attenuator deviations for one channel, taken from the stored calibration
        /// results.
        /// </summary>
        private static byte[] CalibrateAttenuatorChannelInput(ushort channel, string[] arguments, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                return new byte[0];
            }

            // The deviations are complex values; the chosen overload decides whether each is sent
            // as real and imaginary parts or as magnitude and phase.
            var valuesToTransmit = scpiDevice.InputAttenuatorCalibration.Results.Deviations(channel);

            // IMPORTANT SAFETY RELATED INFO:
            // DO NOT merge the following code into a single/simple method call!!!
            // Otherwise the code will break again very silently, since the overload
            // resolution during compilation will differ *silently*.
            if (scpiDevice.IsBode500)
            {
                // On a Bode500 each value is sent in polar form: magnitude in dB first, then phase
                // in degrees.
                return FormatAscii(valuesToTransmit, c => c.Magnitude.ToDB(), c => c.Phase.ToDegree());
            }

            // Other devices get the default transforms, so real parts are sent first, then
            // imaginary parts.
            return FormatAscii(valuesToTransmit);
        }

        /// <summary>
        /// Sends the linear-path attenuation deviations for one channel, always in dB and degrees.
        /// </summary>
        private static byte[] CalibrateAttenuatorChannelLinear(ushort channel, string[] arguments, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                return new byte[0];
            }

            // Devices without direct linear-path calibration queue a command error and reply with
            // an empty payload.
            if (!scpiDevice.SupportsDirectLinearPathCalibration)
            {
                scpiDevice.AddError(new CommandError(ErrorMessages.DirectLinearPathCalibrationNotSupported));
                return new byte[0];
            }

            // Unlike the input attenuator, this path has no device-dependent branch.
            var valuesToTransmit = scpiDevice.LinearPathAttenuationCalibration.Results.Deviations(channel);

            // IMPORTANT SAFETY RELATED INFO:
            // DO NOT merge the following code into a single/simple method call!!!
            // Otherwise the code will break again very silently, since the overload
            // resolution during compilation will differ *silently*.
            return FormatAscii(valuesToTransmit, c => c.Magnitude.ToDB(), c => c.Phase.ToDegree());
        }

        /// <summary>
        /// Returns the radio frequency deviation for one channel at the attenuator setting attn.
        /// </summary>
        private static byte[] CalibrateAttenuatorChannelRadioFrequency(ushort channel, ushort attn, string[] arguments, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                return new byte[0];
            }

            var value = scpiDevice.ChannelAttenuatorCalibration.Results.RadioFrequencyDeviation(channel, attn);
            // A missing deviation gives a null reply without adding an error, unlike
            // GetCalibrationExtrapolationFrequency.
            return (value != null) ? FormatAscii(value.Value) : null;
        }

        /// <summary>
        /// Audio frequency counterpart of the radio frequency query, with the same null handling.
        /// </summary>
        private static byte[] CalibrateAttenuatorChannelAudioFrequency(ushort channel, ushort attn, string[] arguments, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                return new byte[0];
            }

            var value = scpiDevice.ChannelAttenuatorCalibration.Results.AudioFrequencyDeviation(channel, attn);
            // A present value is unwrapped and sent through the single-value formatter.
            return (value != null) ? FormatAscii(value.Value) : null;
        }

        #endregion

        #region Helper

        /// <summary>
        /// Shared body of all switch queries: checks, mapping lookup, then the read of a boolean
        /// command-definition property.
        /// </summary>
        private static byte[] GetEngineSwitches(string[] arguments, ScpiDevice scpiDevice, [CallerMemberName] string callingMember = null)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessSingleBoardTests(scpiDevice))
            {
                return new byte[0];
            }

            // A null name or a name missing from SwitchMapping ends in an empty reply without
            // queuing an error.
            if (callingMember == null || !SwitchMapping.TryGetValue(callingMember, out string propertyInfo))
            {
                return new byte[0];
            }

            // The boolean is turned into a number with ToInteger before formatting.
            var switchValue = scpiDevice.ReadSingleBoardCommandDefinition<bool>(propertyInfo).ToInteger();
            return FormatAscii(switchValue);
        }

        /// <summary>
        /// Default first transform for complex lists: the real part.
        /// </summary>
        private static double RealTransform(Complex value)
        {
            return value.Real;
        }

        private static double ImaginaryTransform(Complex value)
        {
            return value.Imaginary;
        }

        /// <summary>
        /// Formats a complex list as one flat list: all primary values first, then all secondary
        /// values, not interleaved. For [1+2i, 3+4i] with defaults the order is 1, 3, 2, 4.
        /// </summary>
        private static byte[] FormatAscii(Complex[] valuesToTransmit,
                                          Func<Complex, double> primaryTransform = null,
                                          Func<Complex, double> secondaryTransform = null)
        {
            // A null transform falls back to the real and imaginary parts, so callers may pass
            // neither, one or both transforms.
            if (primaryTransform == null)
            {
                primaryTransform = RealTransform;
            }

            if (secondaryTransform == null)
            {
                secondaryTransform = ImaginaryTransform;
            }

            var returnValue = new StringBuilder();
            // Concat runs the primary transform over the whole array before the secondary one
            // starts, which fixes the block order of the reply.
            var values = valuesToTransmit.Select(primaryTransform).Concat(valuesToTransmit.Select(secondaryTransform));
            foreach (var value in values)
            {
                // insert value-delimiter in front of elements, except at first position
                if (returnValue.Length != 0)
                {
                    returnValue.Append(Commands.ReturnValueDelimiter);
                }

                // Every value uses the same exponent pattern: at least one and at most ten
                // decimals, and a signed two-digit exponent, e.g. 0.001234 becomes "1.234E-03".
                returnValue.Append(value.ToString("0.0#########E+00", CultureInfo.InvariantCulture));
            }

            return Encoding.ASCII.GetBytes(returnValue.ToString());
        }

        /// <summary>
        /// Formats a double list with the default or the increased-accuracy format string,
        /// separated by the delimiter.
        /// </summary>
        private static byte[] FormatAscii(double[] valuesToTransmit, bool useIncreasedNumberOfDigits = false)
        {
            // Both format strings are defined elsewhere in the class; only the flag chooses
            // between them.
            var formatString = useIncreasedNumberOfDigits ? IncreasedAccuracyFormatString : DefaultFormatString;
            var returnValue = new StringBuilder();
            foreach (var value in valuesToTransmit)
            {
                // insert value-delimiter in front of elements, except at first position
                if (returnValue.Length != 0)
                {
                    returnValue.Append(Commands.ReturnValueDelimiter);
                }

                returnValue.Append(value.ToString(formatString, CultureInfo.InvariantCulture));
            }

            return Encoding.ASCII.GetBytes(returnValue.ToString());
        }

        /// <summary>
        /// Joins integers with the delimiter; as params it also accepts a bare list of ints. An
        /// empty array gives an empty payload.
        /// </summary>
        private static byte[] FormatAscii(params int[] valuesToTransmit)
        {
            var returnValue = new StringBuilder();
            foreach (var value in valuesToTransmit)
            {
                // insert value-delimiter in front of elements, except at first position
                if (returnValue.Length != 0)
                {
                    returnValue.Append(Commands.ReturnValueDelimiter);
                }

                returnValue.Append(value.ToString(CultureInfo.InvariantCulture));
            }

            return Encoding.ASCII.GetBytes(returnValue.ToString());
        }

        /// <summary>
        /// Widens each ushort to int and reuses the int list formatter.
        /// </summary>
        private static byte[] FormatAscii(ushort[] valuesToTransmit)
        {
            return FormatAscii(Array.ConvertAll(valuesToTransmit, val => (int)val));
        }

        /// <summary>
        /// A single complex value goes out as real part, delimiter, imaginary part, both in the
        /// default format.
        /// </summary>
        private static byte[] FormatAscii(Complex valuesToTransmit)
        {
            var returnValue = new StringBuilder();
            returnValue.Append(valuesToTransmit.Real.ToString(DefaultFormatString, CultureInfo.InvariantCulture));
            returnValue.Append(Commands.ReturnValueDelimiter);
            returnValue.Append(valuesToTransmit.Imaginary.ToString(DefaultFormatString, CultureInfo.InvariantCulture));
            return Encoding.ASCII.GetBytes(returnValue.ToString());
        }

        /// <summary>
        /// Joins strings with the delimiter without any number formatting.
        /// </summary>
        private static byte[] FormatAscii(string[] values)
        {
            return Encoding.ASCII.GetBytes(string.Join(Commands.ReturnValueDelimiter, values));
        }

        /// <summary>
        /// Sends a timestamp as six integers: year, month, day, hour, minute and second.
        /// </summary>
        private static byte[] FormatAscii(DateTime dateTimeToTransmit)
        {
            // The value is converted to UTC first, so the reply does not depend on the server's
            // time zone for local times.
            var utcTime = dateTimeToTransmit.ToUniversalTime();
            var returnValue = new int[]
            {
                utcTime.Year,
                utcTime.Month,
                utcTime.Day,
                utcTime.Hour,
                utcTime.Minute,
                utcTime.Second
            };
            return FormatAscii(returnValue);
        }

        /// <summary>
        /// Extension that sends true as "1" and false as "0".
        /// </summary>
        private static byte[] ToReturnValue(this bool value)
        {
            int boolValueToInt = value ? 1 : 0;
            return FormatAscii(boolValueToInt);
        }

        /// <summary>
        /// A single double formatted with the same exponent pattern as the complex list formatter.
        /// </summary>
        private static byte[] FormatAscii(double valueToTransmit)
        {
            // The invariant culture keeps '.' as the decimal mark on any server locale.
            return Encoding.ASCII.GetBytes(valueToTransmit.ToString("0.0#########E+00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// For one int argument, this overload is chosen over the params list form; both give the
        /// same digits.
        /// </summary>
        private static byte[] FormatAscii(int valueToTransmit)
        {
            return Encoding.ASCII.GetBytes(valueToTransmit.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Unsigned 64-bit counterpart used by the command time and trigger handlers.
        /// </summary>
        private static byte[] FormatAscii(ulong valueToTransmit)
        {
            return Encoding.ASCII.GetBytes(valueToTransmit.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds a binary block: '#', the digit '6', six ASCII digits giving the byte count, then
        /// the raw values.
        /// </summary>
        private static byte[] FormatReal(double[] valuesToTransmit, bool doublePrecision = true)
        {
            // The '6' promises exactly six count digits, which holds while the payload is at most
            // 999999 bytes.
            var buffer = new List<byte>
                {
                    (byte)'#',
                    (byte)'6'
                };
            // Each value takes 8 bytes as double or 4 as float, e.g. 3 doubles give 24 bytes and
            // the header "#6000024".
            var numberOfBytes = doublePrecision ? 8 * valuesToTransmit.Length : 4 * valuesToTransmit.Length;
            // Zero-padding keeps the count at six digits for any payload below a million bytes.
            var numberOfBytesAsString = numberOfBytes.ToString("000000");
            foreach (var character in Encoding.ASCII.GetBytes(numberOfBytesAsString))
            {
                buffer.Add(character);
            }

            foreach (var value in valuesToTransmit)
            {
                // BitConverter writes the bytes in the byte order of the running machine; the
                // float path rounds each value to single precision.
                var bytes = doublePrecision ? BitConverter.GetBytes(value) : BitConverter.GetBytes((float)value);
                buffer.AddRange(bytes);
            }

            return buffer.ToArray();
        }

        #endregion

        /// <summary>
        /// Reports whether the calibration is extrapolated, as 1 or 0, with standard command
        /// access.
        /// </summary>
        internal static byte[] GetCalibrationExtrapolation(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
            {
                return new byte[0];
            }

            // Converts the flag to an int so the integer overload formats it.
            int value = scpiDevice.IsCalibrationExtrapolated ? 1 : 0;
            return FormatAscii(value);
        }

        /// <summary>
        /// Returns the extrapolation frequency, or an error when none is set.
        /// </summary>
        internal static byte[] GetCalibrationExtrapolationFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (!AccessChecker.CanAccessStandardCommands(scpiDevice))
            {
                return new byte[0];
            }

            var value = scpiDevice.ExtrapolationFrequency;

            // The frequency is nullable; only a present value is formatted.
            if (value != null)
            {
                return FormatAscii(value.Value);
            }
            else
            {
                // Without a frequency, a NoData query error is queued and the reply is empty.
                scpiDevice.AddError(new QueryError(ErrorMessages.NoData));
            }

            return new byte[0];
        }

        /// <summary>
        /// Calibration frequencies over the user-defined range, delegated with
        /// CalibrationMode.UserRange.
        /// </summary>
        internal static byte[] GetCalibrationFrequenciesUserRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetCalibrationFrequencies(CalibrationMode.UserRange, arguments, scpiDevice);
        }

        /// <summary>
        /// Full-range counterpart, delegated with CalibrationMode.FullRange.
        /// </summary>
        internal static byte[] GetCalibrationFrequenciesFullRange(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return GetCalibrationFrequencies(CalibrationMode.FullRange, arguments, scpiDevice);
        }

        #endregion Internal Methods
    }
}
