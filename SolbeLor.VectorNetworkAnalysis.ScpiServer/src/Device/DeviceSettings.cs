/*
 * Keeps the sweep and measurement settings of a device and forwards most of them to an attached
 * ScpiMeasurement. Start and stop frequency, point count, sweep mode, power mode and the
 * shaped-level arrays live in local fields. When any of them changes, the whole sweep is pushed
 * again through ConfigureSweep, and frequency-related changes also raise FrequencyValuesChanged.
 * The other properties pass straight through to the measurement object, and the limits come from
 * the device's properties. InitializeMeasurement must run before the pass-through properties are
 * used, because until then the measurement reference is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer;
// ReSharper disable InconsistentNaming

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Device
{
    public class DeviceSettings : IDeviceSettings
    {
        /// <summary>
        /// Source of the frequency and output-level limits exposed below.
        /// </summary>
        private readonly ScpiMidLayerDevice device;

        /// <summary>
        /// Defaults used until a setter or a preset changes them; with these, CenterFrequency gives
        /// 15.05 MHz and FrequencySpan gives 29.9 MHz.
        /// </summary>
        private double startFrequency = CommonExtensions.kHz(100);
        private double stopFrequency = CommonExtensions.MHz(30);
        private int numberOfMeasurementPoints = 201;
        private SweepMode sweepMode;
        private bool sourceAutoOff = true;

        private MeasurementParameters measurementParameter;
        private ZMethods zMethod;

        /// <summary>
        /// Null until InitializeMeasurement runs. Setters that reconfigure the sweep use ?. so they
        /// only update fields before then, but the plain pass-through properties would throw.
        /// </summary>
        private ScpiMeasurement scpiMeasurement;
        private PowerModes powerMode;
        private double[] shapedLevels;
        private double[] shapedFrequencies;

        // Calibration Settings
        public readonly double MaxLoadResistor;
        public readonly double MinLoadResistor;
        public readonly double MaxShortDelayTime;
        public readonly double MinShortDelayTime;
        public readonly double MaxDutDelayTime;
        public readonly double MinDutDelayTime;
        public readonly double MinNumberOfAverageCycles;
        public readonly double MaxNumberOfAverageCycles;

        public readonly double MaxNumberOfPoints;
        public readonly double MinNumberOfPoints;
        public readonly bool SkipImpedanceCalibrationSettingsChecks = true;

        public event EventHandler<FrequencyValuesChangedEventArgs> FrequencyValuesChanged;
        public event EventHandler<PropertyChangedEventArgs> MeasurementModeChanged;

        /// <summary>
        /// Every property from here to the attenuators reads and writes the measurement object
        /// directly and keeps no local copy.
        /// </summary>
        public double NominalImpedanceZ0
        {
            get => scpiMeasurement.NominalImpedanceZ0;
            set => scpiMeasurement.NominalImpedanceZ0 = value;
        }

        public double StartFrequency
        {
            get => startFrequency;
            set => SetStartFrequency(value);
        }

        public double StopFrequency
        {
            get => stopFrequency;
            set => SetStopFrequency(value);
        }

        public double SourceLevelDBm
        {
            get => scpiMeasurement.GetSourceLevel(LevelUnit.dBm);
            set => scpiMeasurement.SetSourceLevel(value, LevelUnit.dBm);
        }

        public double DutDelay
        {
            get => scpiMeasurement.DutSettlingTime;
            set => scpiMeasurement.DutSettlingTime = value;
        }

        public ReceiverBandwidth ReceiverBandwidth
        {
            get => scpiMeasurement.ReceiverBandwidth;
            set => scpiMeasurement.ReceiverBandwidth = value;
        }

        /// <summary>
        /// The calibration stores this value scaled by 1e12, so setting 2.5e-12 stores 2.5 and
        /// reading converts it back.
        /// </summary>
        public double ShortDelayTime
        {
            get => scpiMeasurement.Calibration.ShortDelayTime * 1e-12;
            set => scpiMeasurement.Calibration.ShortDelayTime = value * 1e12;
        }

        public double LoadResistor
        {
            get => scpiMeasurement.Calibration.Load;
            set => scpiMeasurement.Calibration.Load = value;
        }

        public double GainProbeFactorChannel1
        {
            get => scpiMeasurement.ExternalProbeChannel1;
            set => scpiMeasurement.ExternalProbeChannel1 = value;
        }

        public double GainProbeFactorChannel2
        {
            get => scpiMeasurement.ExternalProbeChannel2;
            set => scpiMeasurement.ExternalProbeChannel2 = value;
        }

        /// <summary>
        /// The Impedance* channel properties alias the matching Gain* ones, so both names read and
        /// write the same setting on the measurement.
        /// </summary>
        public double ImpedanceProbeFactorChannel1
        {
            get => GainProbeFactorChannel1;
            set => GainProbeFactorChannel1 = value;
        }

        public double ImpedanceProbeFactorChannel2
        {
            get => GainProbeFactorChannel2;
            set => GainProbeFactorChannel2 = value;
        }

        public Termination GainTerminationChannel1
        {
            get => scpiMeasurement.TerminationChannel1;
            set => scpiMeasurement.TerminationChannel1 = value;
        }

        public Termination GainTerminationChannel2
        {
            get => scpiMeasurement.TerminationChannel2;
            set => scpiMeasurement.TerminationChannel2 = value;
        }

        public Termination ImpedanceTerminationChannel1
        {
            get => GainTerminationChannel1;
            set => GainTerminationChannel1 = value;
        }

        public Termination ImpedanceTerminationChannel2
        {
            get => GainTerminationChannel2;
            set => GainTerminationChannel2 = value;
        }

        public Attenuation GainAttenuatorChannel1
        {
            get => scpiMeasurement.Attenuation[Channel.Channel1];
            set => scpiMeasurement.Attenuation[Channel.Channel1] = value;
        }

        public Attenuation GainAttenuatorChannel2
        {
            get => scpiMeasurement.Attenuation[Channel.Channel2];
            set => scpiMeasurement.Attenuation[Channel.Channel2] = value;
        }

        public Attenuation ImpedanceAttenuatorChannel1
        {
            get => GainAttenuatorChannel1;
            set => GainAttenuatorChannel1 = value;
        }

        public Attenuation ImpedanceAttenuatorChannel2
        {
            get => GainAttenuatorChannel2;
            set => GainAttenuatorChannel2 = value;
        }

        public double MaxFrequency => device.DeviceProperties.MaxFrequency;
        public double MinFrequency => device.DeviceProperties.MinFrequency;

        public double MinOutputLevel => device.DeviceProperties.MinOutputLevel;
        public double MaxOutputLevel => device.DeviceProperties.MaxOutputLevel;
        public double MinFrequencySpan => device.DeviceProperties.MinFrequencySpan;

        /// <summary>
        /// Derived from the device limits rather than read from them; for limits of 10 Hz and 50
        /// MHz this gives 50 MHz minus 10 Hz.
        /// </summary>
        public double MaxFrequencySpan => MaxFrequency - MinFrequency;
        public DataTransmissionFormats DataTransmissionFormat { get; set; }


        public PowerModes PowerMode
        {
            get => powerMode;
            set
            {
                // Returns early when unchanged, so a repeated assignment does not reconfigure the
                // sweep.
                if (powerMode == value) return;
                powerMode = value;
                scpiMeasurement?.ConfigureSweep(startFrequency, stopFrequency, numberOfMeasurementPoints, SweepMode, ShapedSettings);
            }
        }

        public double[] ShapedLevels
        {
            get => shapedLevels;
            set
            {
                // Arrays are compared by reference, so assigning a new array with equal contents
                // still reconfigures the sweep.
                if (shapedLevels == value) return;
                shapedLevels = value;
                scpiMeasurement?.ConfigureSweep(startFrequency, stopFrequency, numberOfMeasurementPoints, SweepMode, ShapedSettings);
            }
        }

        public double[] ShapedFrequencies
        {
            get => shapedFrequencies;
            set
            {
                if (shapedFrequencies == value) return;
                shapedFrequencies = value;
                scpiMeasurement?.ConfigureSweep(startFrequency, stopFrequency, numberOfMeasurementPoints, SweepMode, ShapedSettings);
            }
        }

        public ShapedSettings ShapedSettings
        {
            // The settings are rebuilt on every read from the two arrays, so later edits to the
            // array contents show up on the next ConfigureSweep.
            get
            {
                // Fixed power mode passes null to ConfigureSweep, meaning no shaped points are
                // sent.
                if (PowerMode == PowerModes.Fixed)
                {
                    return null;
                }

                // Pairs frequencies with levels by index up to the shorter array. TryAdd keeps the
                // first level for a repeated frequency, so frequencies [1e3, 1e3, 2e3] and levels
                // [-10, -5, 0, 3] give {1e3: -10, 2e3: 0}. A null array yields an empty
                // dictionary.
                var min = Math.Min(ShapedLevels?.Length ?? 0, ShapedFrequencies?.Length ?? 0);
                var shapedPoints = new Dictionary<double, double>();
                if (ShapedFrequencies != null && ShapedLevels != null)
                {
                    for (var idx = 0; idx < min; idx++)
                        shapedPoints.TryAdd(ShapedFrequencies[idx], ShapedLevels[idx]);
                }

                // Each level is converted with ToVpp when the settings use it.
                return new ShapedSettings(shapedPoints, v => ((double)v).ToVpp());
            }
        }

        /// <summary>
        /// True only when both arrays are non-null and hold at least one element; their lengths may
        /// still differ.
        /// </summary>
        public bool IsShapedLevelModeInitialized => ShapedLevels is { Length: > 0 } && ShapedFrequencies is { Length: > 0 };

        public int NumberOfPoints
        {
            get => numberOfMeasurementPoints;
            set
            {
                // An unchanged count is ignored. A new count reconfigures the sweep and raises
                // FrequencyValuesChanged with the recalculation flag false. The setter applies no
                // range check against MinNumberOfPoints or MaxNumberOfPoints.
                if (value == numberOfMeasurementPoints) return;

                numberOfMeasurementPoints = value;
                scpiMeasurement?.ConfigureSweep(startFrequency, stopFrequency, numberOfMeasurementPoints, SweepMode, ShapedSettings);
                FrequencyValuesChanged?.Invoke(this, new FrequencyValuesChangedEventArgs());
            }
        }

        public MeasurementParameters MeasurementParameter
        {
            get => measurementParameter;
            // Raises MeasurementModeChanged on every assignment, even when the value is the same,
            // unlike ZMethod.
            set
            {
                measurementParameter = value;
                MeasurementModeChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MeasurementParameter)));
            }
        }

        public ZMethods ZMethod
        {
            get => zMethod;
            set
            {
                // Listeners receive the property name in the event arguments to tell ZMethod
                // changes from MeasurementParameter changes.
                if (value == zMethod) return;
                zMethod = value;
                MeasurementModeChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ZMethod)));
            }
        }

        public ResultsFormats ResultsFormat { get; set; }
        
        public ImpedanceMeasurements ImpedanceMeasurement { get; set; }

        public IPresetsScpiDevice Presets { get; }

        public SweepMode SweepMode
        {
            get => sweepMode;
            set
            {
                // A new sweep mode reconfigures the sweep and raises FrequencyValuesChanged
                // without asking for calibration recalculation.
                if (value == sweepMode) return;
                sweepMode = value;
                scpiMeasurement?.ConfigureSweep(startFrequency, stopFrequency, numberOfMeasurementPoints, SweepMode, ShapedSettings);
                FrequencyValuesChanged?.Invoke(this, new FrequencyValuesChangedEventArgs());
            }
        }

        public bool SourceAutoOff
        {
            get => sourceAutoOff;
            set
            {
                // The field is always stored. The source mode is sent only once a measurement is
                // attached; true maps to GeneratorSingleSweepStops and false to
                // GeneratorContinous. InitializeMeasurement applies the stored value later.
                sourceAutoOff = value;
                if (scpiMeasurement != null)
                {
                    scpiMeasurement.SourceMode = SourceAutoOff ? SourceMode.GeneratorSingleSweepStops : SourceMode.GeneratorContinous;
                }
            }
        }

        internal DeviceSettings(ScpiMidLayerDevice bodeDevice, IPresetsScpiDevice presets)
        {
            // The construction-time limits below are copied once from CommonDefinitions and do not
            // follow later changes.
            device = bodeDevice;

            Presets = presets;

            MaxLoadResistor = CommonDefinitions.MaxLoadResistor;
            MinLoadResistor = CommonDefinitions.MinLoadResistor;

            MaxShortDelayTime = CommonDefinitions.MaxShortDelayTime;
            MinShortDelayTime = CommonDefinitions.MinShortDelayTime;

            // The DUT delay bounds are divided by 1000, so a definition value of 500 becomes 0.5.
            MaxDutDelayTime = CommonDefinitions.MaxDutDelayTime / 1000.0;
            MinDutDelayTime = CommonDefinitions.MinDutDelayTime / 1000.0;

            MinNumberOfAverageCycles = CommonDefinitions.MinNumberOfAverageCycles;
            MaxNumberOfAverageCycles = CommonDefinitions.MaxNumberOfAverageCycles;

            MinNumberOfAverageCycles = CommonDefinitions.MinNumberOfAverageCycles;
            MaxNumberOfPoints = CommonDefinitions.MaxNumberOfPoints;
            MinNumberOfPoints = 1;

            // The measurement is still null here, so this only sets the field.
            SourceAutoOff = true;
        }

        internal void InitializeMeasurement(ScpiMeasurement measurement)
        {
            // Must be assigned first so the shaped-level and power-mode setters called next reach
            // the measurement through their ?. calls.
            scpiMeasurement = measurement;

            // Clears any shaped data and forces fixed power mode, so a newly attached measurement
            // starts without shaped levels.
            InitializeShapedLevels();

            scpiMeasurement.SourceMode = SourceAutoOff ? SourceMode.GeneratorSingleSweepStops : SourceMode.GeneratorContinous;
            // Those setters return early when their values are unchanged, so this explicit call
            // makes sure the measurement gets the current sweep at least once.
            scpiMeasurement.ConfigureSweep(startFrequency, stopFrequency, numberOfMeasurementPoints, sweepMode, ShapedSettings);
        }

        /// <summary>
        /// Runs the action and swallows only NotSupportedException, leaving any earlier value in
        /// place; any other exception propagates.
        /// </summary>
        private static void InvokeWhenSupported(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (NotSupportedException)
            {

            }
        }

        private void InitializeShapedLevels()
        {
            ShapedFrequencies = null;
            ShapedLevels = null;
            PowerMode = PowerModes.Fixed;
        }

        public double CenterFrequency()
        {
            // For example, 100 kHz to 30 MHz gives a center of 15.05 MHz.
            return (stopFrequency + startFrequency) / 2.0;
        }

        public double FrequencySpan()
        {
            return stopFrequency - startFrequency;
        }

        /// <summary>
        /// Writes both frequencies only if the calculator's pair differs from the current one. It
        /// then reconfigures the sweep and raises the only FrequencyValuesChanged that asks for
        /// calibration extrapolation to be recalculated.
        /// </summary>
        private void ApplyFrequencySettings(FrequencySettingsCalculator frequencyCalculator)
        {
            if (!startFrequency.Equals(frequencyCalculator.StartFrequency) || !stopFrequency.Equals(frequencyCalculator.StopFrequency))
            {
                stopFrequency = frequencyCalculator.StopFrequency;
                startFrequency = frequencyCalculator.StartFrequency;
                scpiMeasurement?.ConfigureSweep(startFrequency, stopFrequency, numberOfMeasurementPoints, SweepMode, ShapedSettings);

                FrequencyValuesChanged?.Invoke(this, new FrequencyValuesChangedEventArgs(true));
            }
        }

        public void SetStartFrequency(double wantedFrequency)
        {
            // The calculator is seeded with the device limits and the current start and stop, and
            // it derives the resulting pair from them. Center and span setters below follow the
            // same pattern, so all four frequency entry points share the same comparison and
            // notification path.
            FrequencySettingsCalculator frequencyCalculator = new FrequencySettingsCalculator(MinFrequency, MaxFrequency, MinFrequencySpan, startFrequency, stopFrequency);
            frequencyCalculator.SetStartFrequency(wantedFrequency);
            ApplyFrequencySettings(frequencyCalculator);
        }

        public void SetStopFrequency(double wantedFrequency)
        {
            FrequencySettingsCalculator frequencyCalculator = new FrequencySettingsCalculator(MinFrequency, MaxFrequency, MinFrequencySpan, startFrequency, stopFrequency);
            frequencyCalculator.SetStopFrequency(wantedFrequency);
            ApplyFrequencySettings(frequencyCalculator);
        }

        public void SetCenterFrequency(double wantedFrequency)
        {
            FrequencySettingsCalculator frequencyCalculator = new FrequencySettingsCalculator(MinFrequency, MaxFrequency, MinFrequencySpan, startFrequency, stopFrequency);
            frequencyCalculator.SetCenterFrequency(wantedFrequency);
            ApplyFrequencySettings(frequencyCalculator);
        }

        public void SetFrequencySpan(double wantedSpan)
        {
            FrequencySettingsCalculator frequencyCalculator = new FrequencySettingsCalculator(MinFrequency, MaxFrequency, MinFrequencySpan, startFrequency, stopFrequency);
            frequencyCalculator.SetFrequencySpan(wantedSpan);
            ApplyFrequencySettings(frequencyCalculator);
        }

        /// <summary>
        /// Writes fields and auto-properties directly, so MeasurementModeChanged is not raised and
        /// the sweep is not reconfigured. Frequencies, points and sweep mode are left untouched.
        /// </summary>
        public void ApplyPresetsSilently(IPresetsScpiDevice presets)
        {
            // Goes through the property, so an attached measurement also gets the matching source
            // mode.
            SourceAutoOff = presets.SourceAutoOff;

            measurementParameter = presets.MeasurementParameter;

            // If reading ZMethod from the presets throws NotSupportedException, the current
            // ZMethod is kept.
            InvokeWhenSupported(() =>
            {
                zMethod = presets.ZMethod;
            });

            ResultsFormat = presets.ResultsFormat;

            // Same handling for presets that do not support an impedance measurement; the current
            // ImpedanceMeasurement stays.
            InvokeWhenSupported(() =>
            {
                ImpedanceMeasurement = presets.ImpedanceMeasurement;
            });

            DataTransmissionFormat = presets.DataTransmissionFormat;
        }
    }

    /// <summary>
    /// The flag is true only when start or stop frequency changed through ApplyFrequencySettings;
    /// point-count and sweep-mode changes leave it false.
    /// </summary>
    public class FrequencyValuesChangedEventArgs : EventArgs
    {
        public bool RecalculateCalibrationExtrapolation { get; }

        public FrequencyValuesChangedEventArgs(bool recalculateCalibrationExtrapolation=false)
        {
            RecalculateCalibrationExtrapolation = recalculateCalibrationExtrapolation;
        }
    }
}
