/*
 * Carries calibration metadata (date, operator name, company and board serial) between this object
 * and device calibration data. Writing first fills automatic fields: the calibration date/time
 * helper, the device serial and hardware revision from the calibrator, and three temperature
 * readings taken from the sensors. CalibrationDateTime has a private setter and is set only when
 * loading from device data.
 */
using SolbeLor.BaseCalibrator.Helper;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.BaseMidLayer.Calibration.Serialization;
using SolbeLor.Embedded.Helper;
using System.Globalization;
using SolbeLor.BaseCalibrator.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class GeneralCalibrationResults : SynchronizeResultsBase
    {
        /// <summary>
        /// Filled only by SynchronizeFromDeviceData, and never written back by
        /// SynchronizeToDeviceData.
        /// </summary>
        public string CalibrationDateTime { get; private set; }
        public string CalibrationOperatorName { get; set; }
        public string CalibrationCompany { get; set; }
        public string BoardSerial { get; set; }

        public override void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            // Automatic fields go first. The three client-set fields follow and are written as
            // they are, including null.
            ApplyAutoProperties(deviceData);

            deviceData.DeviceCalibration.CalibrationOperatorName.Value = CalibrationOperatorName;
            deviceData.DeviceCalibration.CalibrationCompany.Value = CalibrationCompany;
            deviceData.DeviceProperties.BoardSerial.Value = BoardSerial;
        }
        public override void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            CalibrationDateTime = deviceData.DeviceCalibration.CalibrationDateTime.Value;
            CalibrationOperatorName = deviceData.DeviceCalibration.CalibrationOperatorName.Value;
            CalibrationCompany = deviceData.DeviceCalibration.CalibrationCompany.Value;
            BoardSerial = deviceData.DeviceProperties.BoardSerial.Value;
        }

        public GeneralCalibrationResults(ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }

        private ICalibrator Calibrator { get; }

        private void ApplyAutoProperties(Bode500CalibrationData deviceData)
        {
            deviceData.CurrentCalibrationDateTime();

            deviceData.DeviceProperties.DeviceSerial.Value = Calibrator.SerialNumber;
            deviceData.CurrentDeviceRevision(Calibrator.HardwareRevision);

            // Each ??= creates a missing temperature entry from its default, so that reading .Unit
            // below cannot hit a null entry.
            deviceData.DeviceCalibration.CalibrationCpuTemperature ??= Bode500DeviceCalibrationValues.DefaultCalibrationCpuTemperature;
            deviceData.DeviceCalibration.CalibrationSourceTemperature ??= Bode500DeviceCalibrationValues.DefaultCalibrationSourceTemperature;
            deviceData.DeviceCalibration.CalibrationLocalOscillatorTemperature ??= Bode500DeviceCalibrationValues.DefaultCalibrationLocalOscillatorTemperature;

            // Strips the entry's unit from the sensor text and parses the rest with invariant
            // culture, so "45.5" followed by the unit becomes 45.5. If parsing fails, TryParse
            // leaves cpuTemp at 0.
            double.TryParse(TemperatureSensors.GetCpuTemperature().Replace(deviceData.DeviceCalibration.CalibrationCpuTemperature.Unit, string.Empty),
                CultureInfo.InvariantCulture, out var cpuTemp);
            double.TryParse(TemperatureSensors.GetSourceTemperature().Replace(deviceData.DeviceCalibration.CalibrationSourceTemperature.Unit, string.Empty),
                CultureInfo.InvariantCulture, out var ddsTemp);
            double.TryParse(TemperatureSensors.GetLocalOscillatorTemperature().Replace(deviceData.DeviceCalibration.CalibrationLocalOscillatorTemperature.Unit, string.Empty),
                CultureInfo.InvariantCulture, out var lokTemp);

            // Overwrites the temperature values with the parsed readings, including 0 from a
            // failed parse.
            deviceData.DeviceCalibration.CalibrationCpuTemperature.Value = cpuTemp;
            deviceData.DeviceCalibration.CalibrationSourceTemperature.Value = ddsTemp;
            deviceData.DeviceCalibration.CalibrationLocalOscillatorTemperature.Value = lokTemp;
        }
    }
}
