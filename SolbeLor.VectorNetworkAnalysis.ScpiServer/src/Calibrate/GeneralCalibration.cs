/*
 * Wraps GeneralCalibrationResults for the SCPI layer and forwards both synchronize calls to it.
 * The class runs no measurement, so it has no AsOpc execute method; its stored ScpiDevice is never
 * used here.
 */
using SolbeLor.Bode500.Calibrator;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.BaseCalibrator.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class GeneralCalibration : IApplyCalibratorValues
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
        /// Created once in the constructor, so clients editing metadata through Results change the
        /// same object that synchronization uses.
        /// </summary>
        public GeneralCalibrationResults Results { get; }
        public GeneralCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;
            Results = new GeneralCalibrationResults(Calibrator);
        }

        private ICalibrator Calibrator { get; }
        private ScpiDevice ScpiDevice { get; }
    }
}
