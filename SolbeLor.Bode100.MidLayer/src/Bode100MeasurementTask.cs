/*
 * Translates a Bode 100 device configuration into a hardware command definition before a
 * measurement. UpdateCommandDefinition picks the R1 or R2 definition type from the device
 * calibration held by the suite's task handler. It reuses the current Definition when it already
 * has that type, fills it through SetCommonConfigSettings and stores it back in Definition. The
 * shared step maps each channel's attenuation and termination to relay flags and copies switch
 * settings. It also derives channel routing from the measurement mode unless a Force value
 * overrides it, and copies the suite's calibration configuration onto the task.
 */
using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode100.Engine;
using System;
using System.Collections.Generic;

namespace SolbeLor.Bode100.MidLayer
{
    internal class Bode100MeasurementTask : MeasurementTask
    {
      
        public override void UpdateCommandDefinition(int hardwareRevision)
        {
            // A configuration of any other type, including null, is rejected; the message appends
            // the actual type name, which is empty when DeviceConfiguration is null.
            if (DeviceConfiguration is not Bode100ReadOnlyDeviceConfiguration configuration)
            {
                throw new ArgumentException(Exceptions.DeviceConfigurationNotBodeConfig + $" [{DeviceConfiguration?.GetType().FullName}]");
            }

            // The calibration type decides the command format. If the handler is not a
            // MeasurementTaskHandler, or its calibration is neither R1 nor R2 (null included), the
            // final branch throws NotSupportedException.
            if ((MeasurementSuite.MeasurementTaskHandler as MeasurementTaskHandler)?.DeviceCalibration is Bode100R1DeviceCalibration)
            {
                UpdateR1CommandDefinition(configuration);
            }
            else if ((MeasurementSuite.MeasurementTaskHandler as MeasurementTaskHandler)?.DeviceCalibration is Bode100R2DeviceCalibration)
            {
                UpdateR2CommandDefinition(configuration);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        private void UpdateR1CommandDefinition(Bode100ReadOnlyDeviceConfiguration configuration)
        {
            // An existing R1 definition is updated in place, so settings not touched by
            // SetCommonConfigSettings keep their values; any other type is replaced by a fresh
            // instance.
            var definition = Definition as Bode100R1CommandDefinition ?? new Bode100R1CommandDefinition();

            SetCommonConfigSettings(configuration, definition);

            Definition = definition;
        }

        private void UpdateR2CommandDefinition(Bode100ReadOnlyDeviceConfiguration configuration)
        {
            // Same reuse rule as the R1 path: only a definition that is not already R2 is created
            // anew.
            var definition = Definition as Bode100R2CommandDefinition ?? new Bode100R2CommandDefinition(1, null);

            SetCommonConfigSettings(configuration, definition);

            Definition = definition;
        }

        private void SetCommonConfigSettings(Bode100ReadOnlyDeviceConfiguration configuration, IBode100CommandDefinition definition)
        {
            IReadOnlyDictionary<BaseMidLayer.Enumerations.Channel, BaseMidLayer.Enumerations.Attenuation> attenuation = DeviceConfiguration.Attenuation;

            BaseMidLayer.Enumerations.Attenuation Value;

            // Three relays combine to the requested attenuation. A0 sets none, dB11 only 10dB1,
            // A20 only 20dB, A20Alternative both 10 dB relays, dB30 sets 10dB2 and 20dB, and A40
            // sets all three. A value outside these six sets only 10dB2. The 50 ohm resistor is
            // selected only for FiftyOhm termination.
            Value = attenuation[BaseMidLayer.Enumerations.Channel.Channel1];
            definition.Channel1Attenuator10dB1 = Value == BaseMidLayer.Enumerations.Attenuation.A40 || Value == BaseMidLayer.Enumerations.Attenuation.A20Alternative || Value == BaseMidLayer.Enumerations.Attenuation.dB11;
            definition.Channel1Attenuator10dB2 = Value != BaseMidLayer.Enumerations.Attenuation.A0 && Value != BaseMidLayer.Enumerations.Attenuation.dB11 && Value != BaseMidLayer.Enumerations.Attenuation.A20;
            definition.Channel1Attenuator20dB = Value == BaseMidLayer.Enumerations.Attenuation.A40 || Value == BaseMidLayer.Enumerations.Attenuation.dB30 || Value == BaseMidLayer.Enumerations.Attenuation.A20;
            definition.Channel1Resistor50Ohm = DeviceConfiguration.Termination[BaseMidLayer.Enumerations.Channel.Channel1] == BaseMidLayer.Enumerations.Termination.FiftyOhm;

            // Channel 2 uses exactly the same relay mapping as channel 1.
            Value = attenuation[BaseMidLayer.Enumerations.Channel.Channel2];
            definition.Channel2Attenuator10dB1 = Value == BaseMidLayer.Enumerations.Attenuation.A40 || Value == BaseMidLayer.Enumerations.Attenuation.A20Alternative || Value == BaseMidLayer.Enumerations.Attenuation.dB11;
            definition.Channel2Attenuator10dB2 = Value != BaseMidLayer.Enumerations.Attenuation.A0 && Value != BaseMidLayer.Enumerations.Attenuation.dB11 && Value != BaseMidLayer.Enumerations.Attenuation.A20;
            definition.Channel2Attenuator20dB = Value == BaseMidLayer.Enumerations.Attenuation.A40 || Value == BaseMidLayer.Enumerations.Attenuation.dB30 || Value == BaseMidLayer.Enumerations.Attenuation.A20;
            definition.Channel2Resistor50Ohm = DeviceConfiguration.Termination[BaseMidLayer.Enumerations.Channel.Channel2] == BaseMidLayer.Enumerations.Termination.FiftyOhm;

            definition.DdsPowerOn = configuration.DdsPowerOn;
            definition.CalibrationDC = configuration.CalibrationDC;
            definition.Channel1DC = configuration.Channel1DC;
            definition.Channel2DC = configuration.Channel2DC;
            definition.CommonIn = configuration.CommonIn;

            definition.CalibrationOpen = configuration.CalibrationOpen;
            definition.CalibrationShort = configuration.CalibrationShort;
            definition.Calibration50Ohm = configuration.Calibration50Ohm;

            ChannelConfigurationAttribute conf = MeasurementSuite.MeasurementModeChannelConfiguration;

            // A non-null Force value overrides the mode. Otherwise channel 1 is switched on when
            // the mode does not route CH1 internally, and the impedance bridge is used when it
            // does, so the two flags default to opposite values.
            definition.Channel1On = configuration.ForceChannel1On != null ? configuration.ForceChannel1On!.Value : !conf.CH1Internal;
            definition.Channel1ImpedanceBridge = configuration.ForceChannel1ImpedanceBridge != null ? configuration.ForceChannel1ImpedanceBridge!.Value : conf.CH1Internal;

            // Channel 2 also stays off during open calibration. The bridge default reads
            // definition.Channel2On, so it must be assigned after it. For example, CH2Internal
            // false and CalibrationOpen true give Channel2On false and Channel2ImpedanceBridge
            // true.
            definition.Channel2On = configuration.ForceChannel2On != null ? configuration.ForceChannel2On!.Value : !conf.CH2Internal && !configuration.CalibrationOpen;
            definition.Channel2ImpedanceBridge = configuration.ForceChannel2ImpedanceBridge != null ? configuration.ForceChannel2ImpedanceBridge!.Value : !definition.Channel2On;

            // RF measurement is flagged only for the MixerForRF algorithm, while the intermediate
            // frequency is copied for every algorithm.
            definition.MeasureRFSignals = FrequencyConfiguration.Algorithm == BaseMidLayer.Enumerations.MeasurementAlgorithm.MixerForRF;
            definition.IntermediateFrequency = FrequencyConfiguration.IntermediateFrequency;

            // Side effect on the task itself: the suite's calibration configuration is stored
            // here, so it is refreshed whenever the command definition is.
            MeasurementModeCalibrationConfiguration = MeasurementSuite.MeasurementModeCalibrationConfiguration;
        }
    }
}
