/*
 * Runs the calibrator's offset calibration inside ScpiDevice.AsOpc. It hands the returned values
 * to OffsetCalibrationResults, which keeps them for the per-channel getters.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    using Device;
    using BaseCalibrator.Interfaces;

    internal class OffsetCalibration
    {
        public OffsetCalibrationResults Results { get; }

        public OffsetCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;
            Results = new OffsetCalibrationResults(Calibrator);
        }

        public void PerformExecuteAsOpc()
        {
            ScpiDevice.AsOpc(PerformExecute);
        }

        private void PerformExecute()
        {
            // The list is stored directly. Detector, Mixer and Audio report the values from the
            // latest run.
            Results.ApplyCalibrationValues(
                Calibrator.PerformOffsetCalibration());
        }

        private ICalibrator Calibrator { get; }

        private ScpiDevice ScpiDevice { get; }
    }
}
