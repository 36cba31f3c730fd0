/*
 * Runs detector offset calibration as an operation-complete SCPI action and stores the two
 * per-channel offsets the calibrator returns in Results. The synchronize methods forward to
 * Results, which moves those offsets to and from device calibration data.
 */
using SolbeLor.Bode500.Calibrator;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.BaseCalibrator.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class DetectorOffsetCalibration : IApplyCalibratorValues
    {
        public DetectorOffsetCalibrationResults Results { get; }

        public DetectorOffsetCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;
            Results = new DetectorOffsetCalibrationResults(Calibrator);
        }

        public void PerformExecuteAsOpc()
        {
            ScpiDevice.AsOpc(PerformExecute);
        }

        public void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeToDeviceData(deviceData);
        }
        public void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeFromDeviceData(deviceData);
        }

        private ICalibrator Calibrator { get; }
        private ScpiDevice ScpiDevice { get; }

        private void PerformExecute()
        {
            // The calibrator returns one integer offset per channel, and Results converts them to
            // doubles.
            Results.ApplyCalibrationValues(Calibrator.PerformDetectorOffsetCalibration());
        }
    }
}
