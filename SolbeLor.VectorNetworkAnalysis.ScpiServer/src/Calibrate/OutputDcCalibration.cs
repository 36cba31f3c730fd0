/*
 * Drives the output DC calibration through ScpiDevice.AsOpc in three steps: measure, full
 * calibration, and fine adjustment. PerformSet measures Nout at Frequency.
 * CalculateDcCalibrationOffset turns Nout and a supplied output voltage into
 * Results.DcCalibrationOffset. Both execute steps pass that offset to the calibrator, so a fresh
 * offset needs the measure and calculate steps to run first.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    using Bode500.Calibrator;
    using Bode500.MidLayer.Calibration;
    using BaseCalibrator.Interfaces;
    using Device;
    using Tools.Common.Helper;

    internal class OutputDcCalibration : IApplyCalibratorValues
    {
        public void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeToDeviceData(deviceData);
        }

        public void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeFromDeviceData(deviceData);
        }

        /// <summary>
        /// The default frequency is 100 kHz. Every calibrator call here uses the current value.
        /// </summary>
        public double Frequency { get; set; } = CommonExtensions.kHz(100);

        /// <summary>
        /// Nout is 0 until PerformSet has run.
        /// </summary>
        public uint Nout { get; private set; }

        public OutputDcCalibrationResults Results { get; }

        public OutputDcCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;
            Results = new OutputDcCalibrationResults(Calibrator);
        }

        public void PerformExecuteAsOpc()
        {
            ScpiDevice.AsOpc(
                () => PerformExecute());
        }

        public void PerformFineAdjustExecuteAsOpc()
        {
            ScpiDevice.AsOpc(
                () => PerformFineAdjustExecute());
        }

        public void PerformSetAsOpc()
        {
            ScpiDevice.AsOpc(
                () => PerformSet());
        }

        /// <summary>
        /// Worked example: Nout = 1000 and vOut = 0.01566 give 0.01566 / 0.0001566 = 100, so the
        /// offset is round(900) = 900.
        /// </summary>
        public void CalculateDcCalibrationOffset(double vOut)
        {
            Results.DcCalibrationOffset = (uint)System.Math.Round(
                Nout - (vOut / 0.0001566));
        }

        private void PerformExecute()
        {
            // The offset is read from Calibrator.Results through Results at call time.
            Calibrator.PerformDcCalibration(Frequency, Results.DcCalibrationOffset);
        }

        private void PerformFineAdjustExecute()
        {
            Calibrator.PerformDcCalibrationFineAdjustment(Frequency,
                Results.DcCalibrationOffset);
        }

        private void PerformSet()
        {
            // Nout is what CalculateDcCalibrationOffset subtracts from.
            Nout = Calibrator.MeasureDcCalibrationOffset(Frequency);
        }

        private ICalibrator Calibrator { get; }

        private ScpiDevice ScpiDevice { get; }
    }
}
