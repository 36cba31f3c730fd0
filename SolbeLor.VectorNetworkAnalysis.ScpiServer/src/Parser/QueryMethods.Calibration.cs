/*
 * Answers the calibration-result queries of the SCPI server by reading values from the device's
 * attenuator, gain-phase and impedance calibrations and turning them into ASCII response bytes
 * through FormatAscii overloads. Each handler checks the argument count and calibrator access, and
 * some also require a Bode 100 or Bode 500 device or a device capability, before reading one
 * property or collection. Most handlers return an empty byte array when a check fails and null
 * when the checks pass but the data is missing, empty or NaN. No handler reads its channel or
 * trace parameter.
 */
using System;
using System.Linq;
using System.Numerics;

using SolbeLor.Bode500.Calibrator;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    public static partial class QueryMethods
    {
        #region Access Calibration Results

        /// <summary>
        /// Reads the deviation frequencies of the input attenuator calibration results and formats
        /// them. There is no null or empty check here, so whatever DeviationFrequencies() returns
        /// goes straight to FormatAscii once calibrator access is granted.
        /// </summary>
        internal static byte[] CalibrateAttenuatorInputFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            // The argument check above runs first, but only the access check can end this query
            // early; its failure yields an empty response.
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            var frequencies = scpiDevice.InputAttenuatorCalibration.Results.DeviationFrequencies();

            // Create response
            return FormatAscii(frequencies, true);
        }

        /// <summary>
        /// Fixed wrapper that calls the shared linear helper with channel index 1; the channel
        /// parameter is ignored, so the index comes only from which handler is invoked.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel1Linear(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateAttenuatorChannelLinear(1, arguments, scpiDevice);
        }

        /// <summary>
        /// Same as the channel 1 wrapper, but passes the fixed index 2 to the shared helper.
        /// </summary>
        internal static byte[] CalibrateAttenuatorChannel2Linear(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            return CalibrateAttenuatorChannelLinear(2, arguments, scpiDevice);
        }

        /// <summary>
        /// Returns the deviation frequencies of the linear path attenuation calibration, after the
        /// usual argument and access checks.
        /// </summary>
        internal static byte[] CalibrateAttenuatorLinearFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            // Access is checked before the capability flag, so a device without calibrator access
            // gets no error entry from the capability check below.
            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            // Should have been checked before
            if (!scpiDevice.SupportsDirectLinearPathCalibration)
            {
                // A device without direct linear path calibration gets a CommandError queued on
                // the device and an empty reply instead of frequency data.
                scpiDevice.AddError(new CommandError(ErrorMessages.DirectLinearPathCalibrationNotSupported));
                return Array.Empty<byte>();
            }

            var frequencies = scpiDevice.LinearPathAttenuationCalibration.Results.DeviationFrequencies();

            // Create response
            return FormatAscii(frequencies, false);
        }

        /// <summary>
        /// Returns the frequencies stored for the internal gain-phase correction, or null when
        /// there are none.
        /// </summary>
        internal static byte[] CalibrateGainPhaseInternalCorrectionFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            var frequencies = scpiDevice.GainPhaseCalibration.InternalCorrectionFrequencies;

            // Both a null collection and an empty one lead to the null return, so FormatAscii only
            // ever receives at least one frequency.
            if (frequencies != null && frequencies.Any())
            {
                // Create response
                return FormatAscii(frequencies.ToArray(), true);
            }

            return null;
        }

        /// <summary>
        /// Reads the internal correction values from the gain-phase results and formats them as
        /// magnitude and phase pairs. How they are converted depends on the device type: Bode 500
        /// values are converted with conversion functions, and for other devices the value at zero
        /// frequency is placed in front with null conversion functions.
        /// </summary>
        internal static byte[] CalibrateGainPhaseResultsInternalCorrectionValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            var correctionValues = scpiDevice.GainPhaseCalibration.Results.ReadInternalCorrectionValues();

            // Gain already in dB
            Func<Complex, double> magnitudeOp = null;

            // Phase already in degree (with inverted sign)
            Func<Complex, double> phaseOp = null;

            // On a Bode 500 the results are raw complex values, so FormatAscii gets conversion
            // functions that turn the magnitude into dB and the phase from radians into degrees.
            if (scpiDevice.IsBode500)
            {
                // Convert correction to dB
                magnitudeOp = c => c.Magnitude.ToDB();

                // Convert phase to degree
                phaseOp = c => c.Phase.ToDegree();
            }
            else
            {
                // For other devices the stored value at zero frequency is put at the front of the
                // list; unlike the external variant further down, there is no NaN check before it
                // is inserted.
                var correctionAtZero = scpiDevice.GainPhaseCalibration.Results.InternalCorrectionAtZero;

                // Convert and ignore phase (always 0)
                var correctionMag = correctionAtZero.ToMagnitude();
                var correctionPha = 0.0;

                // Inserting at index 0 keeps the zero-frequency entry ahead of all values read
                // from the results, so the reply starts with it.
                correctionValues.Insert(0, new Complex(correctionMag, correctionPha));
            }

            // The null and empty check comes after the insert; on the non-Bode 500 path the list
            // holds at least the inserted entry at this point.
            if (correctionValues != null && correctionValues.Any())
            {
                // Create response
                return FormatAscii(correctionValues.ToArray(), magnitudeOp, phaseOp);
            }

            return null;
        }

        /// <summary>
        /// Returns the stored internal gain-phase correction values with the plain FormatAscii
        /// overload, without any dB or degree conversion.
        /// </summary>
        internal static byte[] CalibrateGainPhaseInternalCorrectionValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            var correctionValues = scpiDevice.GainPhaseCalibration.InternalCorrectionValues;

            if (correctionValues != null && correctionValues.Any())
            {
                // Create response
                return FormatAscii(correctionValues.ToArray());
            }

            return null;
        }

        /// <summary>
        /// Like the internal variant, but for the external correction values, and only on a Bode
        /// 500 device.
        /// </summary>
        internal static byte[] CalibrateGainPhaseExternalCorrectionValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            // Device-type gate: if the device is not a Bode 500 the query ends with an empty reply
            // right after the access check.
            if (!AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateGainPhaseExternalCorrectionValues)))
                return Array.Empty<byte>();

            var correctionValues = scpiDevice.GainPhaseCalibration.ExternalCorrectionValues;

            if (correctionValues != null && correctionValues.Any())
            {
                // Create response
                return FormatAscii(correctionValues.ToArray());
            }

            return null;
        }

        /// <summary>
        /// Returns the internal correction delay from the gain-phase results; NaN means no delay is
        /// available, and null is returned then.
        /// </summary>
        internal static byte[] CalibrateGainPhaseResultsInternalCorrectionDelay(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            var correctionDelay = scpiDevice.GainPhaseCalibration.Results.InternalCorrectionDelay;

            if (!double.IsNaN(correctionDelay))
            {
                // Create response
                return FormatAscii(correctionDelay);
            }

            return null;
        }

        /// <summary>
        /// Returns the external correction frequencies from the gain-phase calibration, or null
        /// when the collection is null or empty.
        /// </summary>
        internal static byte[] CalibrateGainPhaseCorrectionFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            var frequencies = scpiDevice.GainPhaseCalibration.ExternalCorrectionFrequencies;

            if (frequencies != null && frequencies.Any())
            {
                // Create response
                return FormatAscii(frequencies.ToArray(), true);
            }

            return null;
        }

        /// <summary>
        /// Counterpart of the internal correction values query, working on the external results
        /// from ReadCorrectionValues().
        /// </summary>
        internal static byte[] CalibrateGainPhaseResultsCorrectionValues(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            var correctionValues = scpiDevice.GainPhaseCalibration.Results.ReadCorrectionValues();

            // Gain already in dB
            Func<Complex, double> magnitudeOp = null;

            // Phase already in degree (with inverted sign)
            Func<Complex, double> phaseOp = null;

            // Bode 500 path: magnitude goes to dB and phase to degrees through the conversion
            // functions given to FormatAscii; otherwise both stay null and the values are
            // formatted as stored.
            if (scpiDevice.IsBode500)
            {
                // Convert correction to dB
                magnitudeOp = c => c.Magnitude.ToDB();

                // Convert phase to degree
                phaseOp = c => c.Phase.ToDegree();
            }
            else
            {
                // Non-Bode 500 path: the value at zero frequency is added to the front of the list
                // only when it is not NaN, so a missing value leaves the list unchanged.
                var correctionAtZero = scpiDevice.GainPhaseCalibration.Results.CorrectionAtZero;

                if (!double.IsNaN(correctionAtZero))
                {
                    // Convert and ignore phase (always 0)
                    var correctionMag = correctionAtZero.ToMagnitude();
                    var correctionPha = 0.0;

                    // Example: with stored values [a, b] and a valid CorrectionAtZero z, the reply
                    // covers [z-derived entry, a, b], with the phase of the first entry fixed at
                    // 0.0.
                    correctionValues.Insert(0, new Complex(correctionMag, correctionPha));
                }
            }

            if (correctionValues != null && correctionValues.Any())
            {
                // Create response
                return FormatAscii(correctionValues.ToArray(), magnitudeOp, phaseOp);
            }

            return null;
        }

        /// <summary>
        /// Returns the gain-phase correction delay, or null when the stored value is NaN.
        /// </summary>
        internal static byte[] CalibrateGainPhaseResultsCorrectionDelay(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            var correctionDelay = scpiDevice.GainPhaseCalibration.Results.CorrectionDelay;

            if (!double.IsNaN(correctionDelay))
            {
                // Create response
                return FormatAscii(correctionDelay);
            }

            return null;
        }

        /// <summary>
        /// Both the access check and the argument check must pass; because of the short-circuit
        /// &amp;&amp;, the argument count is only checked once calibrator access is granted.
        /// </summary>
        internal static byte[] CalibrateImpedanceResultsOpenTau(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments))
            {
                // Only supported by Bode 100
                if (AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsOpenTau)))
                {
                    // Bode 100 only; if the device check fails, control falls through to the empty
                    // reply at the end of the method.
                    var openTau = scpiDevice.ImpedanceCalibration.Results.OpenTau;

                    if (!double.IsNaN(openTau))
                    {
                        // Create response
                        return FormatAscii(openTau);
                    }

                    // Null here means the checks passed but the open tau value is NaN, which is
                    // different from the empty reply for a failed check.
                    return null;
                }
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Same structure as the open tau query, reading ShortTau from the impedance calibration
        /// results instead.
        /// </summary>
        internal static byte[] CalibrateImpedanceResultsShortTau(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments))
            {
                // Only supported by Bode 100
                if (AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsShortTau)))
                {
                    var shortTau = scpiDevice.ImpedanceCalibration.Results.ShortTau;

                    if (!double.IsNaN(shortTau))
                    {
                        // Create response
                        return FormatAscii(shortTau);
                    }

                    return null;
                }
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the selected index of the calibration kit standard on a Bode 500; there is no
        /// missing-value check, so a reply is produced whenever all checks pass.
        /// </summary>
        internal static byte[] CalibrateImpedanceCalibrationKitSelect(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments))
            {
                // Any failed check, whether access, argument count or device type, leads to the
                // empty reply at the end of the method.
                if (AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateImpedanceCalibrationKitSelect)))
                {
                    var selectIndex = scpiDevice.ImpedanceCalibration.CalibrationKitStandard.SelectIndex;

                    // Create response
                    return FormatAscii(selectIndex);
                }
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the impedance of the reference standard of the selected calibration kit, Bode
        /// 500 only, without a NaN or null check.
        /// </summary>
        internal static byte[] CalibrateImpedanceCalibrationKitStandardImpedance(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments))
            {
                // Only supported by Bode 500
                if (AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateImpedanceCalibrationKitStandardImpedance)))
                {
                    var impedance = scpiDevice.ImpedanceCalibration.CalibrationKitStandard.ReferenceStandard.Impedance;

                    // Create response
                    return FormatAscii(impedance);
                }
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the delay of the reference standard of the calibration kit, Bode 500 only,
        /// formatted directly with no check for a missing value.
        /// </summary>
        internal static byte[] CalibrateImpedanceCalibrationKitStandardDelay(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments))
            {
                // Bode 500 is only supported
                if (AccessChecker.TryCheckIsBode500Device(scpiDevice, true, nameof(CalibrateImpedanceCalibrationKitStandardDelay)))
                {
                    var delay = scpiDevice.ImpedanceCalibration.CalibrationKitStandard.ReferenceStandard.Delay;

                    // Create response
                    return FormatAscii(delay);
                }
            }

            return Array.Empty<byte>();
        }

        // Frequencies for load, open and short calibration are always the same

        internal static byte[] CalibrateImpedanceResultsDeviationsFrequencies(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments))
            {
                // Only supported by Bode 100
                if (AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsDeviationsFrequencies)))
                {
                    // One frequency list serves the load, open and short deviation queries below,
                    // which makes it the axis for all three value lists.
                    var frequencies = scpiDevice.ImpedanceCalibration.Results.DeviationFrequencies;

                    // A null or empty list gives a null reply; a failed access, argument or device
                    // check gives an empty array instead.
                    if (frequencies != null && frequencies.Any())
                    {
                        // Create response
                        return FormatAscii(frequencies.ToArray(), false);
                    }

                    return null;
                }
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the load deviations of the impedance calibration on a Bode 100, or null when
        /// there are none.
        /// </summary>
        internal static byte[] CalibrateImpedanceResultsDeviationsLoad(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments))
            {
                // Only supported by Bode 100
                if (AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsDeviationsLoad)))
                {
                    var loadDeviations = scpiDevice.ImpedanceCalibration.Results.LoadDeviations;

                    if (loadDeviations != null && loadDeviations.Any())
                    {
                        // Create response
                        return FormatAscii(loadDeviations.ToArray());
                    }

                    return null;
                }
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the open deviations on a Bode 100, following the same check and null rules as
        /// the load query.
        /// </summary>
        internal static byte[] CalibrateImpedanceResultsDeviationsOpen(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments))
            {
                // Only supported by Bode 100
                if (AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsDeviationsOpen)))
                {
                    var openDeviations = scpiDevice.ImpedanceCalibration.Results.OpenDeviations;

                    if (openDeviations != null && openDeviations.Any())
                    {
                        // Create response
                        return FormatAscii(openDeviations.ToArray());
                    }

                    return null;
                }
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the short deviations on a Bode 100, following the same check and null rules as
        /// the load query.
        /// </summary>
        internal static byte[] CalibrateImpedanceResultsDeviationsShort(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            if (AccessChecker.CanAccessCalibrator(scpiDevice) && ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments))
            {
                // Only supported by Bode 100
                if (AccessChecker.TryCheckIsBode100Device(scpiDevice, nameof(CalibrateImpedanceResultsDeviationsShort)))
                {
                    var shortDeviations = scpiDevice.ImpedanceCalibration.Results.ShortDeviations;

                    if (shortDeviations != null && shortDeviations.Any())
                    {
                        // Create response
                        return FormatAscii(shortDeviations.ToArray());
                    }

                    return null;
                }
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the alpha values of the impedance calibration results for the frequency range up
        /// to the switchover frequency of a Bode 500 calibrator.
        /// </summary>
        internal static byte[] CalibrateImpedanceResultsAfAlpha(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            // The pattern match both checks the calibrator type and gives access to
            // SwitchoverFrequency; any other calibrator type gets an empty reply with no error
            // queued.
            if (scpiDevice.Calibrator is Bode500Calibrator b5c)
            {
                var swoFreq = b5c.SwitchoverFrequency;

                // Keeps only entries whose key is at or below the switchover frequency, sorts them
                // by key and formats only the values. Example: keys 20, 5 and 10 with switchover
                // 10 keep 5 and 10, and their values go out in that order.
                var alpha = scpiDevice.ImpedanceCalibration.Results.Alpha.Where(kv => kv.Key <= swoFreq).OrderBy(r => r.Key).Select(kv => kv.Value);

                // Create response
                return FormatAscii(alpha.ToArray());
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the RR values at or below the switchover frequency, sorted by frequency key,
        /// from a Bode 500 calibrator.
        /// </summary>
        internal static byte[] CalibrateImpedanceResultsAfRr(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            if (scpiDevice.Calibrator is Bode500Calibrator b5c)
            {
                var swoFreq = b5c.SwitchoverFrequency;

                // Uses the same <= filter as the alpha query; together with the > filter in the
                // next method, each RR entry falls into exactly one of the two replies.
                var alpha = scpiDevice.ImpedanceCalibration.Results.RR.Where(kv => kv.Key <= swoFreq).OrderBy(r => r.Key).Select(kv => kv.Value);

                // Create response
                return FormatAscii(alpha.ToArray());
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the RR values above the switchover frequency, sorted by frequency key, from a
        /// Bode 500 calibrator.
        /// </summary>
        internal static byte[] CalibrateImpedanceResultsRfRr(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
        {
            // Query without any arguments
            ParameterChecker.CheckAmountOfArguments(scpiDevice, arguments);

            if (!AccessChecker.CanAccessCalibrator(scpiDevice))
                return Array.Empty<byte>();

            if (scpiDevice.Calibrator is Bode500Calibrator b5c)
            {
                var swoFreq = b5c.SwitchoverFrequency;

                // A strict > comparison, so an entry exactly at the switchover frequency goes only
                // to the reply of the previous query. Example: with switchover 10 and keys 10 and
                // 15, only 15 is included here.
                var alpha = scpiDevice.ImpedanceCalibration.Results.RR.Where(kv => kv.Key > swoFreq).OrderBy(r => r.Key).Select(kv => kv.Value);

                // Create response
                return FormatAscii(alpha.ToArray());
            }

            return Array.Empty<byte>();
        }

        #endregion
    }
}
