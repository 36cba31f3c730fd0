/*
 * Base for calibrator settings that hold optional overrides and apply them to a newly created
 * frequency configuration. A null override keeps the configuration's own value, and ResetToDefault
 * returns the overrides to that state. The overruling action and skip flag are also pushed into
 * DeviceCalibration when it implements ICalibratorDeviceCalibration. Derived classes supply the
 * revision and device calibration.
 */
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using System;

namespace SolbeLor.BaseCalibrator
{
    internal abstract class CalibratorSettingsBase : IDeviceCalibratorSettings
    {
        protected CalibratorSettingsBase(MeasurementTaskHandler measurementTaskHandler) => MeasurementTaskHandler = measurementTaskHandler;

        public abstract int HardwareRevision { get; }

        public abstract DeviceCalibrationBase GetDeviceCalibration(IEngine engine);

        public MeasurementTaskHandler MeasurementTaskHandler { get; }
        protected DeviceCalibrationBase DeviceCalibration { get; set; }

        private Action<ICommandDefinition> settingsOverruling;
        public Action<ICommandDefinition> SettingsOverruling
        {
            get => settingsOverruling;
            set
            {
                settingsOverruling = value;
                // Forwarding happens only at assignment. A DeviceCalibration that is null or not
                // ICalibratorDeviceCalibration does not receive the action.
                if (DeviceCalibration is ICalibratorDeviceCalibration deviceCalibration)
                    deviceCalibration.OutputLevelOverrulingAction = settingsOverruling;
            }
        }

        private bool skipDeviceCalibration;
        public bool  SkipDeviceCalibration
        {
            get => skipDeviceCalibration;
            set
            {
                skipDeviceCalibration = value;
                if (DeviceCalibration is ICalibratorDeviceCalibration deviceCalibration)
                    deviceCalibration.SkipDeviceCalibration = skipDeviceCalibration;
            }
        }
        public int?   DetectorTime { get; set; }

        public double?   SwitchoverFrequency { get; set; }

        public double? IntermediateFrequency { get; set; } 

        public Action<IDeviceCalibratorSettings> PreCreateFrequencyConfigurationAction { get; set; }

        public FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration configuration)
        {
            // Runs first so a caller can adjust DetectorTime or the frequency overrides on this
            // object just before they are read below.
            PreCreateFrequencyConfigurationAction?.Invoke(this);
            // The configuration comes from the task handler's device calibration, not from this
            // class's DeviceCalibration property.
            var frequencyConfiguration = MeasurementTaskHandler.DeviceCalibration.CreateFrequencyConfiguration(configuration, MeasurementTaskHandler.SamplesProcessors);
            if (DetectorTime != null)
                frequencyConfiguration.DetectorTime = DetectorTime.Value;
            if (SwitchoverFrequency != null)
                (frequencyConfiguration as CalibratorFrequencyConfiguration)?.SetSwitchoverFrequency(SwitchoverFrequency.Value);
            if (IntermediateFrequency != null)
                (frequencyConfiguration as CalibratorFrequencyConfiguration)?.SetIntermediateFrequency(IntermediateFrequency.Value);

            return frequencyConfiguration;
        }

        public virtual InternalCalibrationBase GetInternalCalibration() => null;

        /// <summary>
        /// Going through the setters means clearing the overruling action and skip flag also
        /// reaches the device calibration. PreCreateFrequencyConfigurationAction is left as it is.
        /// </summary>
        public void ResetToDefault()
        {
            DetectorTime = null;
            SettingsOverruling = null;
            SkipDeviceCalibration = false;
            SwitchoverFrequency = null;
            IntermediateFrequency = null;
        }
    }
}
