/*
 * Starts the calibrator's direct-path attenuator calibration through the SCPI device's AsOpc
 * wrapper. It reads or writes the results through a LinearPathAttenuationCalibrationResults object
 * that shares the same calibrator instance.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    using Device;
    using Bode500.Calibrator;
    using Bode500.MidLayer.Calibration;
    using BaseCalibrator.Interfaces;

    internal class LinearPathAttenuationCalibration : IApplyCalibratorValues
    {
        public void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            // The Results object does the actual copying; this class only passes the call on.
            Results.SynchronizeToDeviceData(deviceData);
        }

        public void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeFromDeviceData(deviceData);
        }

        public LinearPathAttenuationCalibrationResults Results { get; }

        public LinearPathAttenuationCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;
            // Results gets the same calibrator, so it sees whatever the calibration run stores in
            // Calibrator.Results.
            Results = new LinearPathAttenuationCalibrationResults(Calibrator);
        }

        public void PerformExecuteAsOpc()
        {
            ScpiDevice.AsOpc(
                () => PerformExecute());
        }

        private void PerformExecute()
        {
            // The return value is not captured here. The deviations are read back later from
            // Calibrator.Results through Results.
            Calibrator.PerformDirectPathAttenuatorCalibration();
        }

        private ICalibrator Calibrator { get; }

        private ScpiDevice ScpiDevice { get; }
    }
}
