/*
 * Copies the two channels' direct-path attenuator deviations between the calibrator's results and
 * the device record's LinearPath entries, using the inherited ConvertData in both directions. It
 * also returns them as arrays ordered by parameter key. Deviations and DeviationFrequencies both
 * call PrepareDeviations, so their indices line up. This holds only when channel 2 carries the
 * same keys as channel 1, since the keys are taken from channel 1 alone.
 */
using System.Linq;
using System.Numerics;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    using Bode500.MidLayer.Calibration;
    using BaseCalibrator.Interfaces;
    using Tools.Common.Logging;

    internal class LinearPathAttenuationCalibrationResults : SynchronizeResultsBase
    {
        public override void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Log.Write(() => $"{nameof(LinearPathAttenuationCalibrationResults)}.{nameof(SynchronizeToDeviceData)} ...");
            // Argument order is source first, target second. The calibrator's DirectPath data is
            // written into the device's LinearPath fields.
            ConvertData(Calibrator.Results.DirectPathAttenuatorDeviationsCh1, deviceData.DeviceCalibration.LinearPathCH1);
            ConvertData(Calibrator.Results.DirectPathAttenuatorDeviationsCh2, deviceData.DeviceCalibration.LinearPathCH2);
        }

        public override void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            ConvertData(deviceData.DeviceCalibration.LinearPathCH1, Calibrator.Results.DirectPathAttenuatorDeviationsCh1);
            ConvertData(deviceData.DeviceCalibration.LinearPathCH2, Calibrator.Results.DirectPathAttenuatorDeviationsCh2);
        }

        public LinearPathAttenuationCalibrationResults(ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }

        /// <summary>
        /// Channel 1 selects channel 1; every other value, including 0, selects channel 2.
        /// </summary>
        public Complex[] Deviations(ushort channel)
        {
            return
                PrepareDeviations(channel)
                    .Select(kv => kv.Value)
                    .ToArray();
        }

        /// <summary>
        /// The key list is always built from channel 1.
        /// </summary>
        public double[] DeviationFrequencies()
        {
            return
                PrepareDeviations(1)
                    .Select(kv => kv.Key)
                    .ToArray();
        }

        private ICalibrator Calibrator { get; }

        private System.Linq.IOrderedEnumerable<System.Collections.Generic.KeyValuePair<double, System.Numerics.Complex>> PrepareDeviations(ushort channel)
        {
            var deviations = channel == 1
                ? Calibrator.Results.DirectPathAttenuatorDeviationsCh1
                : Calibrator.Results.DirectPathAttenuatorDeviationsCh2;

            // A duplicate Parameter within one channel makes ToDictionary throw, so every key must
            // be unique.
            var dict =
                deviations.ToDictionary(key => key.Parameter, val => val.ComplexValue);

            // The ascending key order keeps the value and key arrays in step.
            return dict.OrderBy(v => v.Key);
        }
    }
}
