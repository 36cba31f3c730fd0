/*
 * Runs an external impedance calibration on a Bode500 calibrator and stores the computed alpha, RR
 * and RF coefficient tables in its memory mapping. The constructor builds a Results view and a
 * calibration kit standard selector that share one calibrator. PerformExecuteAsOpc runs the
 * calibration through the device's AsOpc wrapper. Synchronization to and from device calibration
 * data is handed on to Results.
 */
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.Calibrator.MemoryMapping;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;


namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class ImpedanceCalibration : IApplyCalibratorValues
    {
        public ImpedanceCalibrationCalibrationKitStandard CalibrationKitStandard { get; }
        public ImpedanceCalibrationResults Results { get; }

        public ImpedanceCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;

            Results = new ImpedanceCalibrationResults(Calibrator);
            // Building the kit standard has a side effect: its constructor selects index 1, which
            // sets the calibrator's ImpedanceReferenceStandard.
            CalibrationKitStandard = new ImpedanceCalibrationCalibrationKitStandard(Calibrator);
        }

        private ICalibrator Calibrator { get; }
        private ScpiDevice ScpiDevice { get; }

        public void PerformExecuteAsOpc(CalibrationOptions calType)
        {
            ScpiDevice.AsOpc(() => PerformExecute(calType));
        }

        private void PerformExecute(CalibrationOptions calType)
        {
            // Any other calibrator type returns with nothing measured and nothing written.
            if (Calibrator is not Bode500Calibrator vectorNetworkCalibrator)
            {
                return;
            }

            vectorNetworkCalibrator.PerformImpedanceExternalCalibration(calType.Convert());

            // The calculation runs after the measurement step. Each key of its three maps selects
            // the memory-mapped entry whose ComplexValue is overwritten.
            var (alpha, rr, rf) = vectorNetworkCalibrator.PerformImpedanceExternalCalculation();

            foreach (var value in alpha)
            {
                vectorNetworkCalibrator.MemoryMapping.ImpedanceCalibrationAlpha[value.Key].ComplexValue = value.Value;
            }
            foreach (var value in rr)
            {
                vectorNetworkCalibrator.MemoryMapping.ImpedanceCalibrationRR[value.Key].ComplexValue = value.Value;
            }
            foreach (var value in rf)
            {
                vectorNetworkCalibrator.MemoryMapping.ImpedanceCalibrationRF[value.Key].ComplexValue = value.Value;
            }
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
