/*
 * Copies the two channels' input attenuator deviations between the calibrator's results and the
 * device calibration record, in either direction, through the inherited ConvertData. It also
 * serves them as arrays sorted by parameter key. Deviations and DeviationFrequencies both go
 * through PrepareDeviations, so index i in one array matches index i in the other. That pairing
 * holds only if channel 2 has the same keys as channel 1, because the keys are always read from
 * channel 1.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Numerics;
    using Bode500.MidLayer.Calibration;
    using BaseCalibrator.Interfaces;
    using Tools.Common.Logging;

    internal class InputAttenuatorCalibrationResults : SynchronizeResultsBase
    {
        public override void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Log.Write(() => $"{nameof(InputAttenuatorCalibrationResults)}.{nameof(SynchronizeToDeviceData)} ...");
            // The source comes first and the target second. SynchronizeFromDeviceData below swaps
            // them.
            ConvertData(Calibrator.Results.InputAttenuatorDeviationsCh1, deviceData.DeviceCalibration.InputAttenuatorCH1);
            ConvertData(Calibrator.Results.InputAttenuatorDeviationsCh2, deviceData.DeviceCalibration.InputAttenuatorCH2);
        }

        public override void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            ConvertData(deviceData.DeviceCalibration.InputAttenuatorCH1, Calibrator.Results.InputAttenuatorDeviationsCh1);
            ConvertData(deviceData.DeviceCalibration.InputAttenuatorCH2, Calibrator.Results.InputAttenuatorDeviationsCh2);
        }

        public InputAttenuatorCalibrationResults(ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }

        /// <summary>
        /// Any channel other than 1 falls through to channel 2. For example, channel 0 or 3 returns
        /// channel 2's values.
        /// </summary>
        public Complex[] Deviations(ushort channel)
        {
            return
                PrepareDeviations(channel)
                    .Select(kv => kv.Value)
                    .ToArray();
        }

        /// <summary>
        /// The keys always come from channel 1, so a channel 2 list with different keys would be
        /// misaligned with these.
        /// </summary>
        public double[] DeviationFrequencies()
        {
            return
                PrepareDeviations(1)
                    .Select(kv => kv.Key)
                    .ToArray();
        }

        private ICalibrator Calibrator { get; }

        private IOrderedEnumerable<KeyValuePair<double, Complex>> PrepareDeviations(ushort channel)
        {
            var deviations = channel == 1
                ? Calibrator.Results.InputAttenuatorDeviationsCh1
                : Calibrator.Results.InputAttenuatorDeviationsCh2;

            // ToDictionary throws if two entries share the same Parameter. Each key must therefore
            // be unique per channel.
            var dict =
                deviations.ToDictionary(key => key.Parameter, val => val.ComplexValue);

            // The ascending sort gives both public arrays the same element order.
            return dict.OrderBy(v => v.Key);
        }
    }
}
