/*
 * Holds the channel 1 and channel 2 detector offsets in the calibrator's results. The offsets are
 * filled either from a calibration run through ApplyCalibrationValues or from device data through
 * SynchronizeFromDeviceData. SynchronizeToDeviceData writes them back into the matching device
 * calibration fields.
 */
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.BaseCalibrator.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class DetectorOffsetCalibrationResults : SynchronizeResultsBase
    {
        public DetectorOffsetCalibrationResults(ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }

        /// <summary>
        /// Any channel other than 1, including 0 or 3, returns the channel 2 offset.
        /// </summary>
        public double Offset(ushort channel)
        {
            return channel == 1 ? Calibrator.Results.DetectorOffsetCh1 : Calibrator.Results.DetectorOffsetCh2;

        }

        public void ApplyCalibrationValues((int detectorOffsetCh1, int detectorOffsetCh2) calibratorValues)
        {
            // The integer offsets are widened to double; for example, -12 becomes -12.0.
            Calibrator.Results.DetectorOffsetCh1 = (double)calibratorValues.detectorOffsetCh1;
            Calibrator.Results.DetectorOffsetCh2 = (double)calibratorValues.detectorOffsetCh2;
        }

        public override void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Log.Write(() => "DetectorOffsetCalibrationResults.SynchronizeToDeviceData ...");
            // Reads directly from the calibrator's results, so values from either
            // ApplyCalibrationValues or an earlier load are written.
            deviceData.DeviceCalibration.DetectorOffsetCH1.Value = Calibrator.Results.DetectorOffsetCh1;
            deviceData.DeviceCalibration.DetectorOffsetCH2.Value = Calibrator.Results.DetectorOffsetCh2;
        }
        public override void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            Calibrator.Results.DetectorOffsetCh1 = deviceData.DeviceCalibration.DetectorOffsetCH1.Value;
            Calibrator.Results.DetectorOffsetCh2 = deviceData.DeviceCalibration.DetectorOffsetCH2.Value;
        }

        private ICalibrator Calibrator { get; }
    }
}
