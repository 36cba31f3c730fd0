/*
 * Runs gain/phase calibration over either the internal or the external path, supplying the
 * calibrator with per-frequency complex correction values set by the client. The frequency lists
 * come from the calibrator's results at construction. For a Bode500Calibrator, the internal list
 * is its separate internal frequency set. The internal path requires matching, nonempty frequency
 * and value lists. The external path passes correction values only when the device is a Bode500
 * and otherwise passes no callback. Execution is queued through AsOpc, and check failures go to
 * the device error queue.
 */
using SolbeLor.Bode500.Calibrator;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.Bode500.MidLayer.Calibration;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class GainPhaseCalibration : IApplyCalibratorValues
    {
        public void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeToDeviceData(deviceData);
        }
        public void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeFromDeviceData(deviceData);
        }

        public List<double> ExternalCorrectionFrequencies { get; }
        /// <summary>
        /// Matched to ExternalCorrectionFrequencies by index; missing entries are treated as
        /// Complex.One.
        /// </summary>
        public List<Complex> ExternalCorrectionValues { get; set; }

        public List<double> InternalCorrectionFrequencies { get; }
        public List<Complex> InternalCorrectionValues { get; set; }
        public GainPhaseCalibrationResults Results { get; }

        public GainPhaseCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;
            Results = new GainPhaseCalibrationResults(Calibrator);
            InternalCorrectionFrequencies = Calibrator.Results.GainPhaseCalibrationFrequencies;

            if (Calibrator is Bode500Calibrator bode500) //Bode500 uses different frequencies for its internal and external calibration
                InternalCorrectionFrequencies = bode500.Results.GainPhaseInternalCalibrationFrequencies;

            ExternalCorrectionFrequencies = Calibrator.Results.GainPhaseCalibrationFrequencies;
        }

        public void PerformExecuteAsOpc(bool internalPath)
        {
            ScpiDevice.AsOpc(() => PerformExecute(internalPath));
        }
        private void PerformExecute(bool internalPath)
        {
            if (!CheckExecuteParameters(internalPath))
            {
                return;
            }
            if (internalPath)
            {
                Calibrator.PerformGainPhaseInternalCalibration(printCalibrationInformation: true, getCalibrationValues: f =>
                {
                    // Finds the frequency by exact double equality. For frequencies [1e3, 1e4]
                    // with values [a], 1e3 gives a, while 1e4 or any unlisted frequency gives
                    // Complex.One.
                    int index = InternalCorrectionFrequencies.ToList().IndexOf(f);
                    return (index >= 0 && InternalCorrectionValues?.Count > index) ? InternalCorrectionValues[index] : Complex.One;
                });
                // Stops here so the external calibration does not also run.
                return;
            }
            if (ScpiDevice.IsBode500)
            {
                Calibrator.PerformGainPhaseCalibration(printCalibrationInformation: false, getCalibrationValues: f =>
                {
                    int index = ExternalCorrectionFrequencies.ToList().IndexOf(f);
                    // Unlike the internal path, nothing checks this list first, so a null or short
                    // ExternalCorrectionValues gives Complex.One for the frequencies it does not
                    // cover.
                    return (index >= 0 && ExternalCorrectionValues?.Count > index) ? ExternalCorrectionValues[index] : Complex.One;
                });

            }
            else
            {
                // Devices other than Bode500 get no callback, and client-set external values are
                // ignored.
                Calibrator.PerformGainPhaseCalibration(printCalibrationInformation: false, getCalibrationValues: null);
            }
        }

        private ICalibrator Calibrator { get; }
        private ScpiDevice ScpiDevice { get; }

        private bool CheckExecuteParameters(bool internalPath)
        {
            // The external path needs no client values, so it always passes.
            if (!internalPath)
                return true;

            if (InternalCorrectionFrequencies != null && InternalCorrectionValues != null)
            {
                // Counts must be equal and nonzero; for example, 3 frequencies with 2 values is
                // rejected with FrequencyValueConflict.
                if (InternalCorrectionFrequencies.Count.Equals(InternalCorrectionValues.Count) &&
                    InternalCorrectionFrequencies.Any())
                {
                    return true;
                }
            }

            ScpiDevice.AddError
            (
                new SettingsConflictError(ErrorMessages.FrequencyValueConflict)
            );

            return false;
        }
    }
}
