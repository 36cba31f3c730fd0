/*
 * Runs the calibrator's input attenuator calibration through the device's AsOpc wrapper, with a
 * flag that selects the internal path. Synchronization to and from device calibration data is
 * handed on to a Results object built on the same calibrator. Unlike the impedance calibration, it
 * works with any ICalibrator.
 */
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class InputAttenuatorCalibration : IApplyCalibratorValues
    {
        public InputAttenuatorCalibrationResults Results { get; }

        public InputAttenuatorCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;

            Results = new InputAttenuatorCalibrationResults(Calibrator);
        }

        private ICalibrator Calibrator { get; }
        private ScpiDevice ScpiDevice { get; }

        public void PerformExecuteAsOpc(bool internalPath)
        {
            ScpiDevice.AsOpc(() => PerformExecute(internalPath));
        }

        private void PerformExecute(bool internalPath)
        {
            // The internalPath flag goes to the calibrator unchanged. No results are copied here;
            // Results reads them from the calibrator.
            Calibrator.PerformInputAttenuatorCalibration(internalPath);
        }

        public void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeToDeviceData(deviceData);
        }

        public void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeFromDeviceData(deviceData);
        }
    }
}
