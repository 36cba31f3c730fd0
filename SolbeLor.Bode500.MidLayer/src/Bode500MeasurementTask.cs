/*
 * Translates a Bode 500 read-only device configuration into a Bode500CommandDefinition for the
 * hardware. The impedance-bridge choice is made first. The linear-path choice then depends on it
 * and on the requested attenuation, termination and frequency. The attenuation and termination
 * checks in turn depend on both choices. Unsupported combinations either throw or, in lenient
 * mode, are replaced by supported values, and the caller gets back the corrected values plus a
 * flag telling whether anything had to change.
 */
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode500.Engine;

namespace SolbeLor.Bode500.MidLayer
{
    public class Bode500MeasurementTask : MeasurementTask
    {
        #region Public Methods

        /// <summary>
        /// The public entry point runs in strict mode, so any unsupported attenuation or
        /// termination throws instead of being corrected, and the returned tuple is discarded.
        /// </summary>
        public override void UpdateCommandDefinition(int hardwareRevision)
        {
            UpdateCommandDefinition(hardwareRevision, true);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Returns (isUnchanged, attenuation A, attenuation B, termination A, termination B);
        /// isUnchanged is true only when all four corrected values equal the configured ones, so a
        /// lenient caller can detect and report the substitution.
        /// </summary>
        internal (bool, Attenuation, Attenuation, Termination, Termination) UpdateCommandDefinition(int hardwareRevision, bool throwOnError)
        {
            // The Bode 500 read-only type is required because the force, linear, DC and
            // settling-time values read below only exist there.
            if (DeviceConfiguration is not Bode500ReadOnlyDeviceConfiguration setup)
            {
                throw new ArgumentException(Exceptions.DeviceConfigurationNotBodeConfig + " [" + DeviceConfiguration?.GetType().FullName + "]");
            }

            // An existing Bode 500 definition is updated in place, so fields not set here keep
            // their earlier values; otherwise a new one is started.
            var definition = Definition as Bode500CommandDefinition ?? new Bode500CommandDefinition();

            var allowSourceImpedanceBridge = MeasurementSuite.MeasurementModeChannelConfiguration;

            {
                // A forced bridge setting, true or false, overrides the measurement mode; only
                // null falls back to the mode's internal-channel flag.
                definition.Channel1ImpedanceBridge = setup.ForceChannel1ImpedanceBridge ?? allowSourceImpedanceBridge.CH1Internal;
                definition.Channel2ImpedanceBridge = setup.ForceChannel2ImpedanceBridge ?? allowSourceImpedanceBridge.CH2Internal;

                // RF signal measurement is switched on only for the IQ algorithm.
                definition.MeasureRFSignals = FrequencyConfiguration.Algorithm == MeasurementAlgorithm.IQ;
            }


            var attenuations = DeviceConfiguration.Attenuation;
            var terminations = setup.Termination;

            // An explicit linear setting wins; otherwise the path is chosen automatically, which
            // needs the bridge decision above to be made first.
            definition.Channel1Linear = setup.Channel1Linear 
                ?? CheckUseLinearPath(definition.Channel1ImpedanceBridge, attenuations[Channel.A], terminations[Channel.A], setup.Frequency);
            definition.Channel2Linear = setup.Channel2Linear
                ?? CheckUseLinearPath(definition.Channel2ImpedanceBridge, attenuations[Channel.B], terminations[Channel.B], setup.Frequency);

            // Attenuation is validated against the final bridge and linear decisions; for example,
            // a requested 20 dB with the bridge active becomes 0 dB in lenient mode.
            var attenA = CheckAttenuation(Channel.A, definition.Channel1ImpedanceBridge, definition.Channel1Linear, attenuations[Channel.A], throwOnError);
            var attenB = CheckAttenuation(Channel.B, definition.Channel2ImpedanceBridge, definition.Channel2Linear, attenuations[Channel.B], throwOnError);

            // The termination is checked after the linear-path decision, because only the linear
            // path forbids 10 Ω. The 50 Ω resistor flag below uses the corrected value.
            var termA = CheckTermination(definition.Channel1Linear, terminations[Channel.A], throwOnError);
            var termB = CheckTermination(definition.Channel2Linear, terminations[Channel.B], throwOnError);

            // Only 20 dB switches the attenuator in and only 50 Ω switches the resistor in; any
            // other value leaves them off.
            definition.Channel1Attenuator20dB = attenA == Attenuation.TwentydB;
            definition.Channel1Resistor50Ohm = termA == Termination.Fifty;
            definition.Channel2Attenuator20dB = attenB == Attenuation.TwentydB;
            definition.Channel2Resistor50Ohm = termB == Termination.Fifty;

            // Source, DC and settling-time values are copied through without any check.
            definition.SourceOn = setup.SourceOn;
            definition.Channel1DC = setup.Channel1DC;
            definition.Channel2DC = setup.Channel2DC;
            definition.PathSwitchSettlingTime = setup.PathSwitchSettlingTime;

            MeasurementModeCalibrationConfiguration = MeasurementSuite.MeasurementModeCalibrationConfiguration;
            Definition = definition;

            var isUnchanged = attenA == attenuations[Channel.A]
                && attenB == attenuations[Channel.B]
                && termA == terminations[Channel.A]
                && termB == terminations[Channel.B];

            return new(isUnchanged, attenA, attenB, termA, termB);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Only the linear path restricts termination: 10 Ω on a linear channel throws in strict
        /// mode or becomes 50 Ω in lenient mode; every other combination passes through unchanged.
        /// </summary>
        private static Termination CheckTermination(bool channelLinear, Termination termination, bool throwOnError)
        {
            var term = termination;
            if (channelLinear && termination == Termination.Ten)
            {
                if (throwOnError)
                {
                    throw new NotSupportedException(Exceptions.LinearPathRequires50OhmInputImpedance);
                }
                term = Termination.Fifty;
            }
            return term;
        }

        /// <summary>
        /// In lenient mode 10 dB becomes 0 dB, 30 or 40 dB becomes 20 dB, and 20 dB becomes 0 dB
        /// when the bridge or linear path is active; strict mode throws for each of these instead.
        /// Other values pass through unchanged. The bridge is tested before the linear path, so its
        /// name appears in the message when both apply.
        /// </summary>
        private static Attenuation CheckAttenuation(Channel channel, bool impedanceBridge, bool channelLinear, Attenuation attenuation, bool throwOnError)
        {
            var atten = attenuation;
            switch (attenuation)
            {
                case Attenuation.dB10:
                case Attenuation.dB40:
                case Attenuation.dB30:
                    if (throwOnError)
                    {
                        throw new NotSupportedException($"{Exceptions.NotSupportedByDevice} | {atten} @ {nameof(Attenuation)}[{channel}]");
                    }
                    // For 30 or 40 dB the nearest step is 20 dB, but the bridge and linear paths
                    // reject 20 dB as well, so those fall further to 0 dB.
                    atten = atten == Attenuation.dB10 ? Attenuation.OdB : impedanceBridge || channelLinear ? Attenuation.OdB : Attenuation.TwentydB;
                    break;
                case Attenuation.TwentydB:
                    if (impedanceBridge)
                    {
                        if (throwOnError)
                        {
                            var title = channel == Channel.A ? nameof(Bode500CommandDefinition.Channel1ImpedanceBridge) : nameof(Bode500CommandDefinition.Channel2ImpedanceBridge);
                            var message = $"{Exceptions.NotSupportedByDevice} | {atten} @ {title}]";
                            throw new NotSupportedException(message);
                        }
                        atten = Attenuation.OdB;
                    }
                    else if (channelLinear)
                    {
                        if (throwOnError)
                        {
                            var title = channel == Channel.A ? nameof(Bode500CommandDefinition.Channel1Linear) : nameof(Bode500CommandDefinition.Channel2Linear);
                            var message = $"{Exceptions.NotSupportedByDevice} | {atten} @ {title}]";
                            throw new NotSupportedException(message);
                        }
                        atten = Attenuation.OdB;
                    }
                    break;
            }
            return atten;
        }

        /// <summary>
        /// The linear path is chosen automatically only for a channel with no bridge, 0 dB and 50
        /// Ω, and only when the frequency is at or above the calibration's minimum linear-path
        /// frequency.
        /// </summary>
        private bool CheckUseLinearPath(bool impedanceBridge, Attenuation attenuation, Termination termination, double frequency)
        {
            if (impedanceBridge || attenuation != Attenuation.OdB || termination != Termination.Fifty)
            {
                return false;
            }

            // Without a Bode 500 handler and calibration there is no frequency threshold to
            // compare against, so the non-linear path is kept.
            if (MeasurementSuite.MeasurementTaskHandler is not MeasurementTaskHandler mth ||
                mth.DeviceCalibration is not Bode500DeviceCalibration cal)
            {
                return false;
            }

            return frequency >= cal.MinLinearPathFrequency;
        }

        #endregion
    }
}
