/*
 * Exposes the clock deviation values kept in the calibrator's results. It copies the clock
 * deviation to and from the quartz frequency deviation field of device calibration data. Deviation
 * and AdcDeviation store nothing themselves: both read and write through Calibrator.Results.
 */
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.BaseCalibrator.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class ClockCalibrationResults : SynchronizeResultsBase
    {
        public override void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Log.Write(() => "ClockCalibrationResults.SynchronizeToDeviceData ...");
            // Only Deviation goes to device data; AdcDeviation is not copied in either direction.
            deviceData.DeviceCalibration.QuartzFrequencyDeviation.Value = Deviation;
        }
        public override void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            Deviation = deviceData.DeviceCalibration.QuartzFrequencyDeviation.Value;
        }

        public ClockCalibrationResults(ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }

        public double Deviation
        {
            get => Calibrator.Results.ClockDeviation;
            private set => Calibrator.Results.ClockDeviation = value;
        }
        public double AdcDeviation
        {
            get => Calibrator.Results.AdcClockDeviation;
            private set => Calibrator.Results.AdcClockDeviation = value;
        }

        private ICalibrator Calibrator { get; }
    }
}
