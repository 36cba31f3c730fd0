/*
 * SCPI query handlers that read the stored state of several calibrations (impedance, channel gain,
 * AC high-pass, reference voltage and detector offset) and return it as response bytes. Most
 * handlers first check for zero arguments, then calibrator access, then often the device type.
 * They return an empty array when a gate fails, null when a stored value is NaN, and
 * ASCII-formatted bytes otherwise. The many one-line handlers only fix the channel, the AF/RF
 * algorithm and the internal/external flag, then delegate to shared helpers. No handler in this
 * file reads its channel or trace parameter.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using System;
using System.Linq;
using System.Numerics;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    public static partial class QueryMethods
    {
        #region Calibrate Impedance

        /// <summary>
        /// Returns the impedance calibration's Alpha results above the calibrator's switchover
        /// frequency, ordered by ascending key. This needs a Bode500Calibrator; any other
        /// calibrator gives an empty response.
        /// </summary>
        internal static byte[] CalibrateImpedanceResultsRfAlpha(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // The allowed argument count is exactly zero: both the minimum and the maximum are 0.
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if(AccessChecker.CanAccessCalibrator(scpiDevice) == false)
            {
                return Array.Empty<byte>();
            }
            // The `as` cast yields null when the calibrator is not a Bode500Calibrator, and that
            // falls through to the empty return below.
            var nativeDev = scpiDevice.Calibrator as Bode500Calibrator;
            if (nativeDev != null)
            {
                var switchoverFrequency = nativeDev.SwitchoverFrequency;


                // The filter is strictly greater, so a key equal to the switchover is dropped.
                // Example: with a switchover of 100 and keys 50, 200 and 150, only the values for
                // 150 and then 200 are returned, in that order.
                var values = scpiDevice.ImpedanceCalibration.Results.Alpha.Where(kv => kv.Key > switchoverFrequency)
                                                                          .OrderBy(r => r.Key)
                                                                          .Select(kv => kv.Value);

                // Materialising the values to an array runs the filter and sort once, just before
                // formatting.
                return QueryMethods.FormatAscii(values.ToArray());
            }
            return Array.Empty<byte>();
        }



        #endregion



        #region Calibrate Channel Gain

        /// <summary>
        /// Reads the frequency stored in the channel gain calibration. Each gate is nested, so a
        /// later check runs only when every earlier one passes.
        /// </summary>
        internal static byte[] CalibrateChannelGainFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
            {
                if (AccessChecker.CanAccessCalibrator(scpiDevice))
                {
                    // The method name is passed so that a failed device check can be attributed to
                    // this query.
                    if (AccessChecker.TryCheckIsBodeDevice(scpiDevice, nameof(CalibrateChannelGainFrequency)))
                    {
                        var value = scpiDevice.ChannelGainCalibration.Frequency;

                        // NaN gives null rather than the empty array used for failed checks, which
                        // lets a caller tell a missing value apart from a rejected query.
                        if (!double.IsNaN(value))
                        {
                            return FormatAscii(value);
                        }
                        return null;
                    }
                }
            }
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Uses the same three nested gates as the frequency query. The own-source setting is
        /// always converted through ToReturnValue, with no NaN case.
        /// </summary>
        internal static byte[] CalibrateChannelGainOwnSource(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            if (ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0))
            {
                if (AccessChecker.CanAccessCalibrator(scpiDevice))
                {
                    if (AccessChecker.TryCheckIsBodeDevice(scpiDevice, nameof(CalibrateChannelGainOwnSource)))
                    {
                        return ToReturnValue(scpiDevice.ChannelGainCalibration.UseOwnSource);
                    }
                }
            }
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Measure query for channel 1 with the AF algorithm. The four Measure handlers differ only
        /// in the channel and algorithm they pass to CalibrateChannelGainMeasure.
        /// </summary>
        internal static byte[] CalibrateChannelGainChannel1AfMeasure(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainMeasure(Channel.Channel1, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }

        /// <summary>
        /// Measure query for channel 1 with the RF algorithm, delegated in the same way.
        /// </summary>
        internal static byte[] CalibrateChannelGainChannel1RfMeasure(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainMeasure(Channel.Channel1, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }

        /// <summary>
        /// Measure query for channel 2 with the AF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainChannel2AfMeasure(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainMeasure(Channel.Channel2, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }

        /// <summary>
        /// Measure query for channel 2 with the RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainChannel2RfMeasure(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainMeasure(Channel.Channel2, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }

        /// <summary>
        /// Returns the channel gain result frequencies for the AF algorithm. The frequency list
        /// takes no channel, so there is one handler per algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsAfFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsFrequencies(MeasurementAlgorithm.AF, arguments, scpiDevice);
        }

        /// <summary>
        /// Returns the channel gain result frequencies for the RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsRfFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsFrequencies(MeasurementAlgorithm.RF, arguments, scpiDevice);
        }

        /// <summary>
        /// The eight Cfactor handlers cover every mix of flag, channel and algorithm. The
        /// Internal-named handlers pass true as the first argument and the External-named ones pass
        /// false.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsCfactorInternalCh1Af(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsCfactor(true, Channel.Channel1, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }
        /// <summary>
        /// Internal flag, channel 1, RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsCfactorInternalCh1Rf(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsCfactor(true, Channel.Channel1, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }
        /// <summary>
        /// Internal flag, channel 2, AF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsCfactorInternalCh2Af(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsCfactor(true, Channel.Channel2, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }
        /// <summary>
        /// Internal flag, channel 2, RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsCfactorInternalCh2Rf(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsCfactor(true, Channel.Channel2, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }
        /// <summary>
        /// The first argument of false selects the external variant in
        /// CalibrateChannelGainResultsCfactor. This handler covers channel 1 with AF.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsCfactorExternalCh1Af(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsCfactor(false, Channel.Channel1, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }
        /// <summary>
        /// External flag, channel 1, RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsCfactorExternalCh1Rf(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsCfactor(false, Channel.Channel1, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }
        /// <summary>
        /// External flag, channel 2, AF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsCfactorExternalCh2Af(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsCfactor(false, Channel.Channel2, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }
        /// <summary>
        /// External flag, channel 2, RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsCfactorExternalCh2Rf(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsCfactor(false, Channel.Channel2, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }
        /// <summary>
        /// The frequency response handlers mirror the Cfactor set: true for Internal and false for
        /// External, across both channels and both algorithms.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsFrequencyResponseInternalCh1Af(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsFrequencyResponse(true, Channel.Channel1, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }
        /// <summary>
        /// Internal flag, channel 1, RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsFrequencyResponseInternalCh1Rf(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsFrequencyResponse(true, Channel.Channel1, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }
        /// <summary>
        /// Internal flag, channel 2, AF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsFrequencyResponseInternalCh2Af(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsFrequencyResponse(true, Channel.Channel2, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }
        /// <summary>
        /// Internal flag, channel 2, RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsFrequencyResponseInternalCh2Rf(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsFrequencyResponse(true, Channel.Channel2, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }
        /// <summary>
        /// External flag, channel 1, AF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsFrequencyResponseExternalCh1Af(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsFrequencyResponse(false, Channel.Channel1, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }
        /// <summary>
        /// External flag, channel 1, RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsFrequencyResponseExternalCh1Rf(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsFrequencyResponse(false, Channel.Channel1, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }
        /// <summary>
        /// External flag, channel 2, AF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsFrequencyResponseExternalCh2Af(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsFrequencyResponse(false, Channel.Channel2, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }
        /// <summary>
        /// External flag, channel 2, RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsFrequencyResponseExternalCh2Rf(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsFrequencyResponse(false, Channel.Channel2, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }

        /// <summary>
        /// Returns the channel gain result values for one channel and algorithm. The four handlers
        /// differ only in the pair they pass.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsChannel1AfValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsValues(Channel.Channel1, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }

        /// <summary>
        /// Channel 2 values for the AF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsChannel2AfValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsValues(Channel.Channel2, MeasurementAlgorithm.AF, arguments, scpiDevice);
        }

        /// <summary>
        /// Channel 1 values for the RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsChannel1RfValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsValues(Channel.Channel1, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }

        /// <summary>
        /// Channel 2 values for the RF algorithm.
        /// </summary>
        internal static byte[] CalibrateChannelGainResultsChannel2RfValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateChannelGainResultsValues(Channel.Channel2, MeasurementAlgorithm.RF, arguments, scpiDevice);
        }


        #endregion

        #region Calibrate ACHighPass

        /// <summary>
        /// The attribute arguments give the node path and the query keyword declared for this
        /// handler. Unlike most handlers in this file, it has no device-type gate, so any device
        /// with calibrator access reaches the stored frequency.
        /// </summary>
        [ScpiCalibrateNode("ACHighPass")]
        [ScpiQuery("Frequency")]
        internal static byte[] CalibrateACHighPassFrequency(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // The argument check runs first so that a wrong argument count is reported on the
            // device before the access check.
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                // A NaN frequency returns null, and the access failure below returns an empty
                // array.
                var value = scpiDevice.ACHighPassCalibration.Frequency;
                if (!double.IsNaN(value))
                {
                    return FormatAscii(value);
                }
                return null;
            }
            return Array.Empty<byte>();
        }

        /// <summary>
        /// The Deviation query on CH1 is limited to devices reporting IsBode100. Other devices get
        /// a CommandError queued and an empty response.
        /// </summary>
        [ScpiCalibrateNode("ACHighPass", "Results", "CH1")]
        [ScpiQuery("Deviation")]
        internal static byte[] CalibrateACHighPassResultsChannel1Deviation(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                // The device check comes after the access check, so a device without calibrator
                // access gets no unsupported-deviation error.
                if (!scpiDevice.IsBode100)
                {
                    scpiDevice.AddError(new CommandError(ErrorMessages.ACHighPassDeviationCalibrationNotSupported));
                    return Array.Empty<byte>();
                }
                // This reads Channel1Correction, the same property the Time query reads, so the
                // two queries differ only in which device type may use them.
                var value = scpiDevice.ACHighPassCalibration.Results.Channel1Correction;
                if (!double.IsNaN(value))
                {
                    return FormatAscii(value);
                }
                return null;
            }
            return Array.Empty<byte>();
        }

        /// <summary>
        /// The Deviation query on CH2 follows the CH1 version but reads Channel2Correction.
        /// </summary>
        [ScpiCalibrateNode("ACHighPass", "Results", "CH2")]
        [ScpiQuery("Deviation")]
        internal static byte[] CalibrateACHighPassResultsChannel2Deviation(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                // Non-Bode100 devices get the deviation-not-supported error, and the stored value
                // is not read.
                if (!scpiDevice.IsBode100)
                {
                    scpiDevice.AddError(new CommandError(ErrorMessages.ACHighPassDeviationCalibrationNotSupported));
                    return Array.Empty<byte>();
                }
                // A NaN correction becomes null, matching the other single-value queries.
                var value = scpiDevice.ACHighPassCalibration.Results.Channel2Correction;
                if (!double.IsNaN(value))
                {
                    return FormatAscii(value);
                }
                return null;
            }
            return Array.Empty<byte>();
        }

        /// <summary>
        /// The Time query on CH1 is limited to devices reporting IsBode500. It reads the same
        /// Channel1Correction that the Deviation query reads on Bode100 devices.
        /// </summary>
        [ScpiCalibrateNode("ACHighPass", "Results", "CH1")]
        [ScpiQuery("Time")]
        internal static byte[] CalibrateACHighPassResultsChannel1Time(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                // The error queued here uses the time-specific message, not the deviation one.
                if (!scpiDevice.IsBode500)
                {
                    scpiDevice.AddError(new CommandError(ErrorMessages.ACHighPassTimeCalibrationNotSupported));
                    return Array.Empty<byte>();
                }
                // The stored correction is returned as is, and NaN becomes null.
                var value = scpiDevice.ACHighPassCalibration.Results.Channel1Correction;
                if (!double.IsNaN(value))
                {
                    return FormatAscii(value);
                }
                return null;
            }
            return Array.Empty<byte>();
        }

        /// <summary>
        /// The Time query on CH2 is gated on IsBode500, like the CH1 version, but reads
        /// Channel2Correction.
        /// </summary>
        [ScpiCalibrateNode("ACHighPass", "Results", "CH2")]
        [ScpiQuery("Time")]
        internal static byte[] CalibrateACHighPassResultsChannel2Time(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                // Devices that are not Bode500 get the time-not-supported error and an empty
                // response.
                if (!scpiDevice.IsBode500)
                {
                    scpiDevice.AddError(new CommandError(ErrorMessages.ACHighPassTimeCalibrationNotSupported));
                    return Array.Empty<byte>();
                }
                // The same Channel2Correction property also backs the CH2 Deviation query.
                var value = scpiDevice.ACHighPassCalibration.Results.Channel2Correction;
                if (!double.IsNaN(value))
                {
                    return FormatAscii(value);
                }
                return null;
            }
            return Array.Empty<byte>();
        }

        #endregion

        #region Calibrate VReference


        /// <summary>
        /// The four VReference Measure queries pass only a channel. The Internal and External nodes
        /// map to separate helpers, not to a flag.
        /// </summary>
        [ScpiCalibrateNode("VReference", "CH1", "Internal")]
        [ScpiQuery("Measure")]
        internal static byte[] CalibrateVReferenceChannel1InternalMeasure(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateVReferenceInternalMeasure(Channel.Channel1, arguments, scpiDevice);
        }

        /// <summary>
        /// Channel 2 internal reference measurement.
        /// </summary>
        [ScpiCalibrateNode("VReference", "CH2", "Internal")]
        [ScpiQuery("Measure")]
        internal static byte[] CalibrateVReferenceChannel2InternalMeasure(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateVReferenceInternalMeasure(Channel.Channel2, arguments, scpiDevice);
        }

        /// <summary>
        /// External reference measurements go to CalibrateVReferenceExternalMeasure, with channel 1
        /// here.
        /// </summary>
        [ScpiCalibrateNode("VReference", "CH1", "External")]
        [ScpiQuery("Measure")]
        internal static byte[] CalibrateVReferenceChannel1ExternalMeasure(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateVReferenceExternalMeasure(Channel.Channel1, arguments, scpiDevice);
        }

        /// <summary>
        /// Channel 2 external reference measurement.
        /// </summary>
        [ScpiCalibrateNode("VReference", "CH2", "External")]
        [ScpiQuery("Measure")]
        internal static byte[] CalibrateVReferenceChannel2ExternalMeasure(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateVReferenceExternalMeasure(Channel.Channel2, arguments, scpiDevice);
        }


        /// <summary>
        /// Returns the single reference voltage deviation, with no channel. It is limited to
        /// Bode100 devices through TryCheckIsBode100Device, which receives this method's name.
        /// </summary>
        [ScpiCalibrateNode("VReference", "Results")]
        [ScpiQuery("Deviation")]
        internal static byte[] CalibrateVReferenceResultsDeviation(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0);
            if (AccessChecker.CanAccessCalibrator(scpiDevice))
            {
                if (AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateVReferenceResultsDeviation)))
                {
                    // NaN becomes null; a failed access or device check falls through to the empty
                    // array.
                    var value = scpiDevice.ReferenceVoltageCalibration.Results.Deviation;
                    if (!double.IsNaN(value))
                    {
                        return FormatAscii(value);
                    }
                    return null;
                }
            }
            return Array.Empty<byte>();
        }

        #endregion


        #region DetectorOffsetCalibration

        /// <summary>
        /// The &amp;&amp; operator checks calibrator access first, then the argument count, then
        /// the Bode500 device check. Each later check runs only if the earlier ones pass.
        /// </summary>
        internal static byte[] CalibrateDetectorResultsOffsetChannel1(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0) && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateDetectorResultsOffsetChannel1)))
            {
                // The channel is given as the number 1, not the Channel enum. The offset is
                // formatted with no NaN check, so this query never returns null.
                var value = scpiDevice.DetectorOffsetCalibration.Results.Offset(1);
                return FormatAscii(value);
            }
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Same gate order and short-circuiting as the channel 1 offset query.
        /// </summary>
        internal static byte[] CalibrateDetectorResultsOffsetChannel2(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments, 0, 0) && AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateDetectorResultsOffsetChannel2)))
            {
                // Reads the offset for channel number 2 and formats it directly.
                var value = scpiDevice.DetectorOffsetCalibration.Results.Offset(2);
                return FormatAscii(value);
            }
            return Array.Empty<byte>();
        }

        #endregion
    }
}
