/*
 * Serves per-channel offset readings and stores overload ADC and multiplier settings for two
 * channels. Offset and the overload values live in the shared calibrator's Results. The detector,
 * mixer and audio values are kept only in this object, set by ApplyCalibrationValues. They read as
 * zero until that method runs.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    using System;
    using BaseCalibrator.Interfaces;

    internal class OffsetCalibrationResults
    {
        public OffsetCalibrationResults(ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }

        public double Offset(ushort channel)
        {
            // Every channel other than 1 reads channel 2. The ADC and multiplier accessors below
            // instead reject anything but 1 or 2.
            return channel == 1
                ? Calibrator.Results.OffsetChannel1
                : Calibrator.Results.OffsetChannel2;
        }

        /// <summary>
        /// The value comes from the last ApplyCalibrationValues call, or 0 if none has run yet.
        /// </summary>
        public double Detector(ushort channel)
        {
            return channel == 1
                ? detector.detector1
                : detector.detector2;
        }

        public double Mixer(ushort channel)
        {
            return channel == 1
                ? mixer.mixer1
                : mixer.mixer2;
        }

        public double Audio(ushort channel)
        {
            return channel == 1
                ? audioFrequency.audio1
                : audioFrequency.audio2;
        }

        /// <summary>
        /// The input needs at least three entries, in the order detector, mixer, audio. Any entries
        /// past the third are ignored. Item1 goes to channel 1 and Item2 to channel 2.
        /// </summary>
        public void ApplyCalibrationValues(System.Collections.Generic.IList<Tuple<double, double>> calibratorValues)
        {
            detector = calibratorValues[0].ToValueTuple();
            mixer = calibratorValues[1].ToValueTuple();
            audioFrequency = calibratorValues[2].ToValueTuple();
        }

        /// <summary>
        /// Channels other than 1 or 2 are silently ignored.
        /// </summary>
        public void WriteAdcValue(ushort channel, uint adcValue)
        {
            if (channel == 1)
            {
                Calibrator.Results.OverloadChannel1Adc = adcValue;
            }
            else if (channel == 2)
            {
                Calibrator.Results.OverloadChannel2Adc = adcValue;
            }
        }

        public uint ReadAdcValue(ushort channel)
        {
            // Any other channel returns 0 instead of throwing.
            var adcValue = channel switch
                           {
                               1 => Calibrator.Results.OverloadChannel1Adc,
                               2 => Calibrator.Results.OverloadChannel2Adc,
                               _ => (uint) 0
                           };
            return adcValue;
        }

        /// <summary>
        /// As with WriteAdcValue, only channels 1 and 2 are stored.
        /// </summary>
        public void WriteMultiplierValue(ushort channel, uint multiplierValue)
        {
            if (channel == 1)
            {
                Calibrator.Results.OverloadChannel1AnalogueMultiplier = multiplierValue;
            }
            else if (channel == 2)
            {
                Calibrator.Results.OverloadChannel2AnalogueMultiplier = multiplierValue;
            }
        }

        public uint ReadMultiplierValue(ushort channel)
        {
            // Unknown channels read as 0.
            var multiplierValue = channel switch
                                  {
                                      1 => Calibrator.Results.OverloadChannel1AnalogueMultiplier,
                                      2 => Calibrator.Results.OverloadChannel2AnalogueMultiplier,
                                      _ => (uint)0
                                  };
            return multiplierValue;
        }

        private ICalibrator Calibrator { get; }
        /// <summary>
        /// These three pairs are not part of the calibrator's Results, so nothing here copies them
        /// to the device record.
        /// </summary>
        private (double detector1, double detector2) detector;
        private (double mixer1, double mixer2) mixer;
        private (double audio1, double audio2) audioFrequency;
    }
}
