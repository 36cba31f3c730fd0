/*
 * Runs a two-step clock calibration. The set step stores the requested frequency and asks the
 * calibrator for a DDS clock frequency measurement. The execute step then takes an externally
 * measured frequency, tries an ADC clock deviation measurement, and passes everything to the
 * calibrator's clock frequency calibration. Both steps run through ScpiDevice.AsOpc, and failed
 * parameter checks add a SettingsConflictError to the device instead of throwing. Execute depends
 * on state left by set: DdsFrequency must be nonzero, and the stored Frequency and Voltage are
 * reused.
 */
using SolbeLor.Bode500.Calibrator;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.Bode500.MidLayer.Calibration;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{

    internal class ClockCalibration : IApplyCalibratorValues
    {

        public void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeToDeviceData(deviceData);
        }
        public void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            Results.SynchronizeFromDeviceData(deviceData);
        }

        public ClockCalibrationResults Results { get; }

        public ClockCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;
            Results = new ClockCalibrationResults(Calibrator);
        }

        /// <summary>
        /// Must be nonzero before the set step; exactly 0.0 counts as not set.
        /// </summary>
        public double Voltage { get; set; }
        public double Frequency { get; set; }

        /* Set */
        public double DdsFrequency { get; private set; }

        /* Execute */
        public double ExternalFrequency { get; private set; }
        public double? AdcFrequencyDeviationChannel2 { get; private set; }

        public void PerformSetAsOpc(double frequency)
        {
            ScpiDevice.AsOpc(() => PerformSet(frequency));
        }
        public void PerformExecuteAsOpc(double externalFrequency)
        {
            ScpiDevice.AsOpc(() => PerformExecute(externalFrequency));
        }

        private ICalibrator Calibrator { get; }
        private ScpiDevice ScpiDevice { get; }

        private void PerformSet(double frequency)
        {
            Frequency = frequency;
            // Clears the deviation from an earlier execute, so an ADC measurement that is not
            // supported in the next execute leaves null rather than an old value.
            AdcFrequencyDeviationChannel2 = null;

            // When the check fails, DdsFrequency keeps whatever value it had before.
            if (CheckSetParameters())
            {
                DdsFrequency = Calibrator.PerformDDSClockFrequencyMeasurement(Frequency, Voltage);
            }
        }
        private void PerformExecute(double externalFrequency)
        {
            ExternalFrequency = externalFrequency;

            if (CheckExecuteParameters())
            {
                // A NotSupportedException leaves the deviation null, and calibration still
                // proceeds with only the DDS and external frequencies.
                try
                {
                    AdcFrequencyDeviationChannel2 = Calibrator.PerformADCClockFrequencyMeasurement(Frequency, ExternalFrequency, Voltage);
                }catch(NotSupportedException)
                {
                }

                Calibrator.PerformClockFrequencyCalibration(DdsFrequency, ExternalFrequency, AdcFrequencyDeviationChannel2);
            }
        }
        private bool CheckSetParameters()
        {
            // Both values are compared exactly with 0.0. For example, Frequency 10e6 with Voltage
            // 0 is rejected, and no measurement runs.
            if (double.Equals(Frequency, default(double)) || double.Equals(Voltage, default(double)))
            {
                ScpiDevice.AddError
                (
                    new SettingsConflictError
                    (
                        ErrorMessages.MissingVoltageOrFrequency
                    )
                );
                return false;
            }
            return true;
        }
        private bool CheckExecuteParameters()
        {
            // DdsFrequency stays 0 until a set step has measured it, so execute without a
            // successful set is rejected.
            if (double.Equals(DdsFrequency, default(double)))
            {
                ScpiDevice.AddError
                (
                    new SettingsConflictError
                    (
                        ErrorMessages.MissingDDSFrequency
                    )
                );
                return false;
            }
            return true;
        }
    }
}
