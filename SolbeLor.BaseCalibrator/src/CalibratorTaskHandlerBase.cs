/*
 * Calibrator measurement task handler that exposes the same optional overrides as the settings
 * class, as change-notifying properties, and applies them whenever it creates a frequency
 * configuration. Each setter returns early on an unchanged value, so OnPropertyChanged fires only
 * on a real change. The overruling action and skip flag are also forwarded to DeviceCalibration
 * when it implements ICalibratorDeviceCalibration. The hardware revision is fixed at construction.
 */
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using System;

namespace SolbeLor.BaseCalibrator
{
    internal abstract class CalibratorTaskHandlerBase<TMeasurementTask> : MeasurementTaskHandler<TMeasurementTask>
        where TMeasurementTask : MeasurementTask, new()
    {
        /// <summary>
        /// Assigning null matches the fields' default values, so the equality checks return early
        /// and no change notification is raised during construction.
        /// </summary>
        protected CalibratorTaskHandlerBase(DeviceInformation device, IInternalEngine<ICommandDefinition> engine, int revision) : base(device, engine, null) 
        {
            HardwareRevision = revision;
            DetectorTime = null;
            SwitchoverFrequency = null;
            IntermediateFrequency = null;
        }

        public override int HardwareRevision { get; }

        private int? detectorTime;
        public int? DetectorTime
        {
            get => detectorTime;
            set
            {
                // The static Equals compares the boxed nullable values, so null against null
                // counts as equal, and setting 5 over 5 returns without notifying.
                if (int.Equals(detectorTime, value)) return;
                detectorTime = value;
                OnPropertyChanged(nameof(DetectorTime));
            }
        }

        private double? switchoverFrequency;
        public   double? SwitchoverFrequency
        {
            get => switchoverFrequency;
            set
            {
                if (double.Equals(switchoverFrequency, value)) return;
                switchoverFrequency = value;
                OnPropertyChanged(nameof(SwitchoverFrequency));
            }
        }

        private double? intermediateFrequency;
        public double? IntermediateFrequency
        {
            get => intermediateFrequency;
            set
            {
                if (double.Equals(intermediateFrequency, value)) return;
                intermediateFrequency = value;
                OnPropertyChanged(nameof(IntermediateFrequency));
            }
        }

        private Action<ICommandDefinition> settingsOverruling;
        public Action<ICommandDefinition> SettingsOverruling
        {
            get => settingsOverruling;
            set
            {
                // Delegate equality decides here, so assigning the same delegate again neither
                // notifies nor re-forwards it.
                if (Equals(settingsOverruling, value)) return;
                settingsOverruling = value;
                OnPropertyChanged(nameof(SettingsOverruling));
                // Listeners are notified before the action is forwarded to the device calibration.
                if (DeviceCalibration is ICalibratorDeviceCalibration deviceCalibration)
                    deviceCalibration.OutputLevelOverrulingAction = settingsOverruling;
            }
        }

        private bool skipDeviceCalibration;
        public bool SkipDeviceCalibration
        {
            get => skipDeviceCalibration;
            set
            {
                if (skipDeviceCalibration == value) return;
                skipDeviceCalibration = value;
                OnPropertyChanged(nameof(SkipDeviceCalibration));
                if (DeviceCalibration is ICalibratorDeviceCalibration deviceCalibration)
                    deviceCalibration.SkipDeviceCalibration = skipDeviceCalibration;
            }
        }

        /// <summary>
        /// Follows the same steps as the settings class, but has no pre-create callback and uses
        /// this handler's own DeviceCalibration and SamplesProcessors. For example, with
        /// SwitchoverFrequency 1000 and a configuration whose Frequency is 1500, the result is
        /// switched to the PLL correlation algorithm.
        /// </summary>
        internal override FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration configuration)
        {
            var frequencyConfiguration = DeviceCalibration.CreateFrequencyConfiguration(configuration, SamplesProcessors);
            if (DetectorTime != null)
                frequencyConfiguration.DetectorTime = DetectorTime.Value;
            if (SwitchoverFrequency != null)
                (frequencyConfiguration as CalibratorFrequencyConfiguration)?.SetSwitchoverFrequency(SwitchoverFrequency.Value);
            if (IntermediateFrequency != null)
                (frequencyConfiguration as CalibratorFrequencyConfiguration)?.SetIntermediateFrequency(IntermediateFrequency.Value);

            return frequencyConfiguration;
        }
    }
}
