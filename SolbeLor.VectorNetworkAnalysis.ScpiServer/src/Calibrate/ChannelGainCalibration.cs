/*
 * Runs the channel gain calibration. It keeps the settings (attenuators, source level, frequency,
 * own-source flag) and asks the calibrator for gain measurements, conversion factors and frequency
 * responses. The calculated values are stored in ChannelGainCalibrationResults, which also
 * synchronises with Bode500CalibrationData. The constructor sets the static reference frequencies
 * by device type and starts Frequency at the audio reference. Conversion factors need Frequency to
 * equal the reference of the chosen algorithm. Frequency responses need nonzero audio and radio
 * conversion factors already in Results, so both conversion factors must be calculated first.
 * Failures are queued through ScpiDevice.AddError, not thrown.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.Bode500.MidLayer.Calibration;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class ChannelGainCalibration : IApplyCalibratorValues
    {
        /// <summary>
        /// Both sync directions delegate to Results; the settings held in this class are not part
        /// of the device data.
        /// </summary>
        public void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeToDeviceData(deviceData);
        }
        public void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeFromDeviceData(deviceData);
        }

        [NotNull]
        private ICalibrator Calibrator { get; }
        [NotNull]
        private ScpiDevice ScpiDevice { get; }

        /// <summary>
        /// The calculations send Attenuator1 and Attenuator2 on Bode500 devices and SourceLevel on
        /// other devices, so only the matching PerformSet overload affects results.
        /// </summary>
        public double Attenuator1 { get; private set; } = 7.00d;
        public double Attenuator2 { get; private set; } = 7.00d;
        public double SourceLevel { get; private set; } = 11.00d;
        /// <summary>
        /// A zero Frequency makes both measure methods return NaN with a missing-frequency error.
        /// </summary>
        public double Frequency { get; set; }

        public bool UseOwnSource { get; set; }
        public ChannelGainCalibrationResults Results { get; }
        /// <summary>
        /// These are static, so each constructor call overwrites them for every instance; the
        /// device type of the latest instance decides them.
        /// </summary>
        public static double ConversionFactorReferenceFrequencyAudioMode { get; private set; } = 1000.00d;
        public static double ConversionFactorReferenceFrequencyRadioMode { get; private set; } = 225000.000001;

        public ChannelGainCalibration([NotNull] ICalibrator calibrator, [NotNull] ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;
            Results = new ChannelGainCalibrationResults(Calibrator);
            // For a device of neither type, the initializer values, or values left by an earlier
            // instance, stay in place.
            if (scpiDevice.IsBode100)
            {
                ConversionFactorReferenceFrequencyAudioMode = 70.000d;
                ConversionFactorReferenceFrequencyRadioMode = 120.000d;
            }
            if (scpiDevice.IsBode500)
            {
                // Calibration values of audio mode and radio mode need be different for avoid an over-write.
                var deviceData = new Bode500CalibrationData();
                deviceData.DefaultInitialization();
                // The audio reference is the first key above zero in a default-initialized
                // internal channel 2 table. The radio reference is the first key of the radio
                // table. Both come from defaults, not from the connected device's data.
                ConversionFactorReferenceFrequencyAudioMode = deviceData.DeviceCalibration.FrequencyResponseCH2Internal[MeasurementAlgorithm.Audio].First(p => p.Key > 0.0d).Key;
                ConversionFactorReferenceFrequencyRadioMode = deviceData.DeviceCalibration.FrequencyResponseCH2Internal[MeasurementAlgorithm.Radio].First().Key;
            }

            // Default value is identical to the conversion factor front panel.
            Frequency = ConversionFactorReferenceFrequencyAudioMode;
        }


        public double MeasureAudioFrequency(Channel channel)
        {
            // Frequency is used as the measurement frequency; UseOwnSource is forwarded unchanged.
            return CheckMeasureParameters() ? Calibrator.MeasureAfChannelGain(channel, Frequency, UseOwnSource) : double.NaN;
        }

        public double MeasureRadioFrequency(Channel channel)
        {
            return CheckMeasureParameters() ? Calibrator.MeasureRfChannelGain(channel, Frequency, UseOwnSource) : double.NaN;
        }

        /// <summary>
        /// The source power measurement inside uses the current Frequency, so Frequency should be
        /// set before this call.
        /// </summary>
        public void PerformSetAsOpc(double attenuator1, double attenuator2)
        {
            ScpiDevice.AsOpc(() => PerformSet(attenuator1, attenuator2));
        }

        public void PerformSetAsOpc(double sourceLevel)
        {
            ScpiDevice.AsOpc(() => PerformSet(sourceLevel));
        }

        public void PerformCalculateConversionFactorExecuteAsOpc(MeasurementAlgorithm algorithm, double levelSource, double levelCh1, double levelCh2)
        {
            ScpiDevice.AsOpc(() => PerformCalculateConversionFactorExecute(algorithm, levelSource, levelCh1, levelCh2));
        }

        public void PerformCalculateFrequencyResponseExecuteAsOpc(double levelSource, double levelCh1, double levelCh2)
        {
            ScpiDevice.AsOpc(() => PerformCalculateFrequencyResponseExecute(levelSource, levelCh1, levelCh2));
        }

        private void PerformCalculateConversionFactorExecute(MeasurementAlgorithm algorithm, double levelSource, double levelCh1, double levelCh2)
        {
            // For example, with an audio reference of 1000 and Frequency 1000 the calculation
            // runs, but with Frequency 2000 an error reporting both values is queued. The
            // comparison is exact, so Frequency must hold exactly the reference value.
            double referenceFrequency = (algorithm == MeasurementAlgorithm.Audio) ? ConversionFactorReferenceFrequencyAudioMode : ConversionFactorReferenceFrequencyRadioMode;

            if (referenceFrequency == Frequency)
            {
                double[] levels = (ScpiDevice.IsBode500) ? new[] { Attenuator1, Attenuator2 } : new[] { SourceLevel };
                var signals = Calibrator.PerformCalculateConversionFactor(algorithm, levelSource, levelCh1, levelCh2, Frequency, levels);
                // The algorithm decides whether the audio or the radio factors in Results are
                // updated.
                Results.ApplyCalibrationValues(algorithm, signals);
            }
            else
            {
                ScpiDevice.AddError(new CommandError(string.Format(ErrorMessages.ConversionFactorCalibrationFrequencyError, referenceFrequency, Frequency)));
            }
        }

        private void PerformCalculateFrequencyResponseExecute(double levelSource, double levelCh1, double levelCh2)
        {
            // A factor counts as missing when both parts of its pair are zero. The second pair is
            // only checked on Bode500 devices. For example, audio factors ((0,0),(1.2,0.3)) stop
            // the calculation on any device.
            if ((Results.AudioFrequencyCorrectionFactors.Item1.Item1 == 0 && Results.AudioFrequencyCorrectionFactors.Item1.Item2 == 0) ||
                (ScpiDevice.IsBode500 && Results.AudioFrequencyCorrectionFactors.Item2.Item1 == 0 && Results.AudioFrequencyCorrectionFactors.Item2.Item2 == 0))
            {
                ScpiDevice.AddError(new CommandError(ErrorMessages.FrequencyResponseCalibrationAFConversionFactorError));
                return;
            }

            // Same test for the radio factors; it is reached only when the audio factors passed.
            if ((Results.RadioFrequencyCorrectionFactors.Item1.Item1 == 0 && Results.RadioFrequencyCorrectionFactors.Item1.Item2 == 0) ||
                (ScpiDevice.IsBode500 && Results.RadioFrequencyCorrectionFactors.Item2.Item1 == 0 && Results.RadioFrequencyCorrectionFactors.Item2.Item2 == 0))
            {
                ScpiDevice.AddError(new CommandError(ErrorMessages.FrequencyResponseCalibrationRFConversionFactorError));
                return;
            }


            double[] levels = ScpiDevice.IsBode500 ? new[] { Attenuator1, Attenuator2 } : new[] { SourceLevel };
            var frequencyResponse = Calibrator.PerformCalculateFrequencyResponseValue(levelSource, levelCh1, levelCh2, Frequency, levels);
            // Bode500 stores the whole result, and Bode100 stores only the two parts of the first
            // pair. For a device of neither type, the calculated response is discarded.
            if (ScpiDevice.IsBode500)
            {
                Results.ApplyCalibrationValues(Frequency, frequencyResponse);
            }
            else if (ScpiDevice.IsBode100)
            {
                Results.ApplyCalibrationValues(Frequency, frequencyResponse.Item1.Item1, frequencyResponse.Item1.Item2);
            }
        }

        private bool CheckMeasureParameters()
        {
            if (Frequency.Equals(0.0d))
            {
                ScpiDevice.AddError(new SettingsConflictError(ErrorMessages.MissingFrequency));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Argument order differs between the overloads: Frequency comes before the attenuators
        /// here, while the source-level overload passes sourceLevel before Frequency.
        /// </summary>
        private void PerformSet(double attenuator1, double attenuator2)
        {
            Attenuator1 = attenuator1;
            Attenuator2 = attenuator2;
            Calibrator.PerformSourcePowerMeasurement(Frequency, Attenuator1, Attenuator2);
        }

        private void PerformSet(double sourceLevel)
        {
            SourceLevel = sourceLevel;
            Calibrator.PerformSourcePowerMeasurement(sourceLevel, Frequency);
        }
    }
}
