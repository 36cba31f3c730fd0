/*
 * Holds a calibration's raw correction values, loads and saves them as XML inside a container
 * file, and applies them to measurement results. The values are stored per calibration type, then
 * per measurement algorithm, then as frequency-to-complex-value pairs. Before use,
 * PrecalculateCorrectionValues joins the audio-frequency and radio-frequency tables at a
 * switchover frequency into linear interpolations, which are cached per switchover frequency. It
 * evaluates them at a suite's measurement points and, when Open, Short and Load are present,
 * solves for three reflection correction terms, storing everything per suite id. ApplyCalibration
 * then chooses gain-phase division, reflection correction or both, by subtype and suite
 * configuration, and a missing precalculated value triggers one recomputation for the suite's
 * current sequence.
 */
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.TaskProcessors;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.FileManagement;
using SolbeLor.Tools.FileManagement.Container;
using SolbeLor.Tools.FileManagement.FileContent;
using SolbeLor.Tools.FileManagement.Interfaces;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.BaseMidLayer.Calibration
{
    /// <summary>
    /// Base class for calibrations.
    /// </summary>
    [XmlRoot("Calibrations")]
    [Serializable]
    public class CalibrationBase : RenameableFileContentBase, ICalibration, IOnPropertyChanged
    {
        #region Fields

        private Guid _id;

        private string? _name;

        private CalibrationMode _mode;

        private DeviceType _deviceType;

        private string? _serialNumber;

        private bool _isEnabled;

        private DateTime _datePerformed;

        private bool _isActive;

        /// <summary>
        /// NaN means no overall extrapolation limit; once either overall limit holds a number,
        /// IsCalibrationExtrapolated uses only these two values and ignores the per-type
        /// dictionaries.
        /// </summary>
        private double _extrapolatedLowerFrequency = double.NaN;

        /// <summary>
        /// Per-type lower limits, read from and written as attributes of each calibration-type
        /// element; GainPhase entries are kept apart from the impedance types when checking ranges.
        /// </summary>
        private Dictionary<CalibrationType, double> _extrapolatedLowerFrequencies = new();

        private double _extrapolatedUpperFrequency = double.NaN;

        private Dictionary<CalibrationType, double> _extrapolatedUpperFrequencies = new();

        /// <summary>
        /// Decides whether range checks and gain application treat this calibration as impedance or
        /// gain, or choose automatically from which correction tables are loaded.
        /// </summary>
        private CalibrationMultiMode _calibrationMultiMode;

        /// <summary>
        /// Filled for every CalibrationType value by the static constructor, so the lookup in
        /// ApplyGainPhaseCalibration finds each key; true marks types carrying
        /// GainPhaseCalibrationAttribute.
        /// </summary>
        protected static ConcurrentDictionary<CalibrationType, bool> IsGainTypeCache { get; } = new();

        #endregion

        #region Constructor

        public CalibrationBase(Guid? id = null, CalibrationMultiMode multiMode = CalibrationMultiMode.Auto)
        {
            // Reset as defined here calls Disable, so with the base Reset and Disable both flags
            // end false after construction even though they are set true just before. Reset also
            // creates the empty CorrectionValues that IsImpedanceAvailable and IsGainAvailable
            // read, and ResetInterpolation creates the switchover cache.
            CalibrationMultiMode = multiMode;

            Id = id ?? Guid.NewGuid();
            IsEnabled = true;
            IsActive = true;

            Reset();
            ResetInterpolation();
        }

        static CalibrationBase()
        {
            // Runs once for the type before first use. It registers the serializer the file
            // manager uses for ExternalCalibration content and precomputes the gain flag of each
            // enum value, so the attribute lookup by reflection is not repeated for each
            // measurement.
            FileManager.FileContentSerializers[typeof(ExternalCalibration)] = new CalibrationSerializer();

            foreach (var type in Enum.GetValues(typeof(CalibrationType)).OfType<CalibrationType>())
            {
                IsGainTypeCache[type] = type.HasAttribute<GainPhaseCalibrationAttribute>();
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Not serialized; LoadCalibrationAsync sets it to one of two fixed manager ids depending
        /// on Mode, so two loaded calibrations of the same mode share an Id.
        /// </summary>
        [XmlIgnore]
        public Guid Id
        {
            get => _id;
            [ExcludeFromCodeCoverage]
            protected set
            {
                if (_id == value)
                {
                    return;
                }

                _id = value;
                this.OnPropertyChanged();
            }
        }

        public override string? Name
        {
            get => _name;
            set
            {
                // Compared ordinally, so a change in letter case alone counts as a change and
                // raises notification.
                if (string.Equals(_name, value, StringComparison.Ordinal))
                {
                    return;
                }

                _name = value;
                this.OnPropertyChanged();
            }
        }

        public CalibrationMode Mode
        {
            get => _mode;
            [ExcludeFromCodeCoverage]
            set
            {
                if (_mode == value)
                {
                    return;
                }

                _mode = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Saved and loaded with the calibration file; ApplyCalibration does nothing unless both
        /// this and IsActive are true.
        /// </summary>
        public virtual bool IsEnabled
        {
            get => _isEnabled;
            [ExcludeFromCodeCoverage]
            set
            {
                if (_isEnabled == value)
                {
                    return;
                }

                _isEnabled = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Not serialized, so a loaded calibration keeps whatever IsActive value it had before
        /// loading.
        /// </summary>
        [XmlIgnore]
        public virtual bool IsActive
        {
            get => _isActive;
            [ExcludeFromCodeCoverage]
            set
            {
                if (_isActive == value)
                {
                    return;
                }

                _isActive = value;
                this.OnPropertyChanged();
            }
        }

        public virtual double ExtrapolatedLowerFrequency
        {
            get => _extrapolatedLowerFrequency;
            [ExcludeFromCodeCoverage]
            set
            {
                if (_extrapolatedLowerFrequency == value)
                {
                    return;
                }

                _extrapolatedLowerFrequency = value;
                this.OnPropertyChanged();
            }
        }

        public virtual Dictionary<CalibrationType, double> ExtrapolatedLowerFrequencies
        {
            get => _extrapolatedLowerFrequencies;
            [ExcludeFromCodeCoverage]
            set
            {
                // Equals compares dictionary references here, so assigning a different instance
                // with identical content still counts as a change and raises notification.
                if (Equals(_extrapolatedLowerFrequencies, value))
                {
                    return;
                }

                _extrapolatedLowerFrequencies = value;
                this.OnPropertyChanged();
            }
        }

        public virtual double ExtrapolatedUpperFrequency
        {
            get => _extrapolatedUpperFrequency;
            [ExcludeFromCodeCoverage]
            set
            {
                if (_extrapolatedUpperFrequency == value)
                {
                    return;
                }

                _extrapolatedUpperFrequency = value;
                this.OnPropertyChanged();
            }
        }

        public virtual Dictionary<CalibrationType, double> ExtrapolatedUpperFrequencies
        {
            get => _extrapolatedUpperFrequencies;
            [ExcludeFromCodeCoverage]
            set
            {
                if (Equals(_extrapolatedUpperFrequencies, value))
                {
                    return;
                }

                _extrapolatedUpperFrequencies = value;
                this.OnPropertyChanged();
            }
        }

        [XmlIgnore]
        public CalibrationMultiMode CalibrationMultiMode
        {
            get => _calibrationMultiMode;
            set
            {
                if (_calibrationMultiMode == value)
                {
                    return;
                }

                _calibrationMultiMode = value;
                this.OnPropertyChanged();
            }
        }

        public DateTime DatePerformed
        {
            get => _datePerformed;
            set
            {
                if (DateTime.Equals(_datePerformed, value))
                {
                    return;
                }

                _datePerformed = value;
                this.OnPropertyChanged();
            }
        }

        public DeviceType DeviceType
        {
            get => _deviceType;
            set
            {
                if (_deviceType == value)
                {
                    return;
                }

                _deviceType = value;
                this.OnPropertyChanged();
            }
        }

        public string? SerialNumber
        {
            get => _serialNumber;
            set
            {
                if (string.Equals(_serialNumber, value, StringComparison.Ordinal))
                {
                    return;
                }

                _serialNumber = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Raw tables keyed by calibration type, then by measurement algorithm (audio- or
        /// radio-frequency mode), then by frequency; ResetCorrectionValues replaces the whole
        /// structure with a new empty one.
        /// </summary>
        [XmlIgnore]
        public Dictionary<CalibrationType, Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>> CorrectionValues { get; protected set; }

        /// <summary>
        /// Precalculated values per measurement suite id. The inner frequency keys are exactly the
        /// suite's measurement points, so applying at a frequency not among them misses the key and
        /// leads to recomputation.
        /// </summary>
        [XmlIgnore]
        public ConcurrentDictionary<Guid, Dictionary<CalibrationType, Dictionary<double, Complex>>> InterpolatedCalibrationValues { get; } = new();

        /// <summary>
        /// Cache of interpolations keyed by switchover frequency, then calibration type, then real
        /// or imaginary part; it is replaced or cleared whenever correction values are loaded or
        /// reset, so curves from old tables are not reused.
        /// </summary>
        [XmlIgnore]
        internal ConcurrentDictionary<double, ConcurrentDictionary<CalibrationType, ConcurrentDictionary<ComplexPart, IInterpolation>>> InterpolatedValuesForSwitchoverFrequency { get; private set; }

        #endregion

        #region Methods

        #region IsExtrapolated

        public bool IsCalibrationExtrapolated(double start, double stop)
        {
            // Convenience overload that discards the effective limits.
            return IsCalibrationExtrapolated(start, stop, out _, out _);
        }

        /// <summary>
        /// Checks if the measurement range is outside of the calibration range.
        /// </summary>
        /// <param name="start">Start of the measurement range</param>
        /// <param name="stop">Stop of the measurement range</param>
        /// <param name="lowerFrequency">If the lower frequency of the calibration is higher than the current, this frequency is assigned as the current lower frequency. Otherwise it is <paramref name="start"/>.</param>
        /// <param name="upperFrequency">If the upper frequency of the calibration is lower than the current, this frequency is assigned as the current upper frequency. Otherwise it is <paramref name="stop"/>.</param>
        /// <returns><c>true</c> if the range is outside of the calibration range, otherwise <c>false</c>.</returns>
        public bool IsCalibrationExtrapolated(double start, double stop, out double lowerFrequency, out double upperFrequency)
        {
            // Example: start 100 and stop 50 give min 50 and max 100, so the order of the two
            // arguments does not matter.
            var isSingleValue = start.Equals(stop);
            
            var minValue = isSingleValue ? start : Math.Min(start, stop);
            var maxValue = isSingleValue ? start : Math.Max(start, stop);

            var min = Math.Min(minValue, maxValue);
            var max = Math.Max(minValue, maxValue);

            // Defaults reported when no stored limit applies, so the out values fall back to the
            // requested range itself.
            lowerFrequency = min;
            upperFrequency = max;

            // Comparisons with NaN are false, so if only one overall limit is set, the other side
            // never reports extrapolation.
            if (double.IsNaN(ExtrapolatedLowerFrequency) == false || double.IsNaN(ExtrapolatedUpperFrequency) == false)
            {
                return ExtrapolatedLowerFrequency > min || ExtrapolatedUpperFrequency < max;
            }

            // The impedance branch takes the tightest limits among all non-gain types. Example:
            // lower limits Open 10 and Short 20 give 20, and upper limits Open 1e6 and Short 5e5
            // give 5e5; a range of 15 to 1e5 then counts as extrapolated because 20 > 15.
            if ((CalibrationMultiMode == CalibrationMultiMode.Auto && IsImpedanceAvailable) || CalibrationMultiMode == CalibrationMultiMode.Impedance)
            {
                if (ExtrapolatedLowerFrequencies.Any(e => e.Key != CalibrationType.GainPhase))
                {
                    lowerFrequency = ExtrapolatedLowerFrequencies.Where(e => e.Key != CalibrationType.GainPhase).Select(e => e.Value).Max();
                }

                if (ExtrapolatedUpperFrequencies.Any(e => e.Key != CalibrationType.GainPhase))
                {
                    upperFrequency = ExtrapolatedUpperFrequencies.Where(e => e.Key != CalibrationType.GainPhase).Select(e => e.Value).Min();
                }

                return lowerFrequency > min || upperFrequency < max;
            }
            else if ((CalibrationMultiMode == CalibrationMultiMode.Auto && IsGainAvailable) || CalibrationMultiMode == CalibrationMultiMode.Gain)
            {
                // Without a stored GainPhase lower limit the range counts as covered, and the out
                // values stay at min and max.
                if (!ExtrapolatedLowerFrequencies.ContainsKey(CalibrationType.GainPhase))
                {
                    return false;
                }

                lowerFrequency = ExtrapolatedLowerFrequencies[CalibrationType.GainPhase];
                upperFrequency = ExtrapolatedUpperFrequencies[CalibrationType.GainPhase];

                return lowerFrequency > min || upperFrequency < max;
            }

            // Reached when no mode matches, for example Auto with neither impedance nor gain
            // tables loaded.
            return false;
        }

        #endregion

        #region Apply

        /// <summary>
        /// Applies the calibration on a given <see cref="IMeasurementTask"/>.
        /// </summary>
        /// <param name="task">Measurement task</param>
        public virtual void ApplyCalibration(IMeasurementTask task)
        {
            if (!IsEnabled || !IsActive)
            {
                return;
            }

            // The task's own configuration takes precedence; the suite's configuration is used
            // only when the task's is null.
            var measurementModeCalibrationConfiguration = task.MeasurementModeCalibrationConfiguration ?? task.MeasurementSuite.MeasurementModeCalibrationConfiguration;

            // The configuration flags are nullable: "== true" requires an explicit true, while "!=
            // false" also accepts null. Internal calibrations correct reflection before applying
            // gain.
            if (this is InternalCalibrationBase && measurementModeCalibrationConfiguration.InternalImpedance == true)
            {
                ApplyReflectionCalibrationFactors(task);
            }

            if (this is InternalCalibrationBase && measurementModeCalibrationConfiguration.InternalGain != false)
            {
                ApplyGainPhaseCalibration(task);
            }

            // Example: Auto mode, a null Gain flag and Open, Short and Load all loaded give false,
            // so an external calibration skips gain and only corrects reflection below.
            var isGainRelevant = measurementModeCalibrationConfiguration.Gain == true
                                    || CalibrationMultiMode == CalibrationMultiMode.Gain
                                    || (CalibrationMultiMode == CalibrationMultiMode.Auto && !IsImpedanceAvailable);

            if (this is not InternalCalibrationBase 
                    && this is not DeviceCalibrationBase 
                    && measurementModeCalibrationConfiguration.Gain != false
                    && isGainRelevant)
            {
                ApplyGainPhaseCalibration(task);
            }

            // Device calibrations apply gain whenever the flag is not explicitly false, whatever
            // isGainRelevant says.
            if (this is DeviceCalibrationBase && measurementModeCalibrationConfiguration.Gain != false)
            {
                ApplyGainPhaseCalibration(task);
            }

            if (this is not InternalCalibrationBase 
                    && this is not DeviceCalibrationBase 
                    && measurementModeCalibrationConfiguration.Impedance != false)
            {
                // For external calibrations in Gain mode, reflection is corrected only when the
                // Impedance flag is explicitly true.
                if (measurementModeCalibrationConfiguration.Impedance == true || CalibrationMultiMode != CalibrationMultiMode.Gain)
                {
                    ApplyReflectionCalibrationFactors(task);
                }
            }
        }

        /// <summary>
        /// Applies the gain calibration on <paramref name="task"/>.
        /// </summary>
        /// <param name="task">Measurement task</param>
        internal virtual void ApplyGainPhaseCalibration(IMeasurementTask task)
        {
            // Registers this calibration on the task only once, even when both the gain and the
            // reflection step run.
            if (!task.AppliedCalibrations.Contains(this))
            {
                task.AppliedCalibrations.Add(this);
            }

            // Applies every loaded gain type in turn, so with several gain types the result is
            // divided by each of their values one after another.
            foreach (var calibrationType in CorrectionValues.Keys)
            {
                if (!IsGainTypeCache[calibrationType])
                {
                    continue;
                }

                ApplyGainPhaseCalibration(task, calibrationType);
            }
        }

        /// <summary>
        /// Applies the gain calibration on <paramref name="task"/>.
        /// </summary>
        /// <param name="task">Measurement task</param>
        /// <param name="calibrationType">Calibration to be applied</param>
        protected virtual void ApplyGainPhaseCalibration(IMeasurementTask task, CalibrationType calibrationType)
        {
            try
            {
                // A missing level (suite, type or frequency) throws KeyNotFoundException, which
                // the catch below handles.
                var calibrationValue = InterpolatedCalibrationValues[task.MeasurementSuiteId][calibrationType][task.Frequency];

                ApplyGainPhaseCalibration(task, calibrationValue);
            }
            catch (KeyNotFoundException exception)
            {
                // Recomputes once and retries the lookup with TryGetValue, so a second miss cannot
                // throw again from here.
                if (UpdatePrecalculatedValues(task, exception) 
                    && InterpolatedCalibrationValues.TryGetValue(task.MeasurementSuiteId, out var suiteValues) 
                    && suiteValues.TryGetValue(calibrationType, out var values) 
                    && values.TryGetValue(task.Frequency, out var calibrationValue) == true)
                {
                    ApplyGainPhaseCalibration(task, calibrationValue);
                }
                else
                {
                    // Only the task whose sequence number equals the suite's current one can raise
                    // the missing-value error; tasks from other sequences are left uncorrected.
                    if (task.SequenceNumber == task.MeasurementSuite?.SequenceNumber)
                    {
                        MissingCalibrationValueException.ThrowIf((task.MeasurementSuite?.MeasurementTaskHandler as IMeasurementTaskHandlerInternal)?.IsConfiguredForCalibration != true, exception);
                    }
                }
            }
        }

        protected virtual void ApplyGainPhaseCalibration(IMeasurementResult task, Complex calibrationValue)
        {
            // Example: a result of 2+2i with a calibration value of 1+1i becomes 2.
            task.Result /= calibrationValue;
        }

        /// <summary>
        /// All three standards are needed, because the reflection solve builds one equation from
        /// each.
        /// </summary>
        public bool IsImpedanceAvailable => CorrectionValues.ContainsKey(CalibrationType.Open) && CorrectionValues.ContainsKey(CalibrationType.Short) && CorrectionValues.ContainsKey(CalibrationType.Load);

        public bool IsGainAvailable => CorrectionValues.ContainsKey(CalibrationType.GainPhase);

        /// <summary>
        /// Applies the reflection calibration factors on <paramref name="task"/>.
        /// </summary>
        /// <param name="task">Measurement task</param>
        /// <param name="updatePrecalculatedValuesIfMissing">Determines if the already pre-calculated values should be used.</param>
        protected internal virtual void ApplyReflectionCalibrationFactors(IMeasurementTask task, bool updatePrecalculatedValuesIfMissing = true)
        {
            try
            {
                if (!task.AppliedCalibrations.Contains(this))
                {
                    task.AppliedCalibrations.Add(this);
                }

                // Unlike the gain path, a missing suite entry or missing reflection terms return
                // quietly, with no correction and no recomputation; only a missing frequency
                // throws and reaches the catch.
                if (!InterpolatedCalibrationValues.TryGetValue(task.MeasurementSuiteId, out var suiteCorrectionValues))
                {
                    return;
                }

                if (!suiteCorrectionValues.ContainsKey(CalibrationType.ReflectionRatioAlpha) || !suiteCorrectionValues.ContainsKey(CalibrationType.ReflectionFactorOfZF) || !suiteCorrectionValues.ContainsKey(CalibrationType.ReflectionFactorOfZR))
                {
                    return;
                }

                var frequencyOfMeasurement = task.Frequency;
                // The three terms come from SolveImpedanceCalibrationValue: alpha is x1, the ZR
                // term is −x0/x1 and the ZF term is x2.
                var alpha = suiteCorrectionValues[CalibrationType.ReflectionRatioAlpha][frequencyOfMeasurement];
                var resistF = suiteCorrectionValues[CalibrationType.ReflectionFactorOfZF][frequencyOfMeasurement];
                var resistR = suiteCorrectionValues[CalibrationType.ReflectionFactorOfZR][frequencyOfMeasurement];

                // Inverts the error model m = (x0 + x1·r)/(1 − x2·r). With the stored terms the
                // expression equals (m − x0)/(x1 + x2·m), which turns the measured reflection m
                // back into the corrected value r.
                task.Result = (task.Result + alpha * resistR) / (alpha + task.Result * resistF);
            }
            catch (KeyNotFoundException exception)
            {
                // Second pass after a recomputation: a further miss goes to ThrowIf and the method
                // returns, so the recursion is at most one level deep.
                if (updatePrecalculatedValuesIfMissing == false)
                {
                    MissingCalibrationValueException.ThrowIf((task.MeasurementSuite?.MeasurementTaskHandler as IMeasurementTaskHandlerInternal)?.IsConfiguredForCalibration != true, exception);
                    return;
                }

                if (UpdatePrecalculatedValues(task, exception) && InterpolatedCalibrationValues.ContainsKey(task.MeasurementSuiteId))
                {
                    ApplyReflectionCalibrationFactors(task, false);
                }
            }
        }

        protected bool UpdatePrecalculatedValues(IMeasurementTask task, Exception exception)
        {
            // Only the suite's current sequence recomputes, so tasks from another sequence cannot
            // replace the suite's values. Returning true tells callers a recomputation has run and
            // a new lookup is worthwhile.
            if (task.SequenceNumber != task.MeasurementSuite?.SequenceNumber)
            {
                return false;
            }

            Log.Write(() => $"{Exceptions.PreCalculatedCalibrationValueMissing} - {Mode}, {task.Frequency} Hz", "Calibration", LogLevel.Warning, this, exception);

            if (task.MeasurementSuite?.CalibrationConfiguration == null)
            {
                return false;
            }

            // The cast requires the suite to implement the generic device-configuration interface.
            // The switchover frequency is fetched from the task handler by blocking on the async
            // call through Task.Run(...).Result.
            var suite = (IMeasurementSuite<IDeviceConfiguration>)task.MeasurementSuite!;
            var calibrationConfiguration = ((IMeasurementSuite)suite).CalibrationConfiguration;
            var switchoverFrequency = Task.Run(async () => await suite.MeasurementTaskHandler!.GetSwitchoverFrequencyAsync(suite.DeviceConfiguration.AsReadOnly()).ConfigureAwait(false)).Result;

            // Rebuilds the precalculated values for every point of the suite, not only the missing
            // frequency.
            PrecalculateCorrectionValues(task.MeasurementSuiteId, suite.MeasurementPoints, switchoverFrequency, calibrationConfiguration.ShortDelayTime, calibrationConfiguration.RLoad);

            return true;
        }

        /// <summary>
        /// Returns the interpolation for a calibration and switchover frequency combination.
        /// </summary>
        /// <param name="calibration">Calibration</param>
        /// <param name="fSO">Switchover frequency</param>
        /// <returns>If the calibration is available <c>(real-value; imaginary-value)</c>, otherwise <c>null</c>.</returns>
        protected virtual ConcurrentDictionary<ComplexPart, IInterpolation> GetInterpolation(CalibrationType calibration, double fSO)
        {
            // Returns null for a type with no table; PrecalculateCorrectionValues asks only for
            // keys of CorrectionValues, so it never receives null from here.
            if (!CorrectionValues.ContainsKey(calibration))
            {
                return null;
            }

            // check if calibrations with switchover frequency already exists
            if (!InterpolatedValuesForSwitchoverFrequency.ContainsKey(fSO))
            {
                InterpolatedValuesForSwitchoverFrequency[fSO] = new ConcurrentDictionary<CalibrationType, ConcurrentDictionary<ComplexPart, IInterpolation>>();
            }

            //if calibration with switchover frequency does not exist
            if (!InterpolatedValuesForSwitchoverFrequency[fSO].TryGetValue(calibration, out var incompleteInterpolatedValues))
            {
                // create common calibration
                var frequencies = new List<double>();
                var realValues = new List<double>();
                var imaginaryValues = new List<double>();

                // Audio-frequency points up to and including fSO are taken in ascending order, and
                // the RF loop below adds only points strictly above fSO. Example: AF points 10,
                // 100 and 1000 and RF points 500, 2000 and 5000 with fSO 1000 give 10, 100, 1000,
                // 2000 and 5000. Both algorithm tables must exist for the type, or the indexer
                // throws.
                foreach (var item in CorrectionValues[calibration][MeasurementAlgorithm.AudioFrequencyMode].OrderBy(i => i.Key))
                {
                    if (item.Key > fSO)
                    {
                        break;
                    }

                    frequencies.Add(item.Key);
                    realValues.Add(item.Value.Real);
                    imaginaryValues.Add(item.Value.Imaginary);
                }

                foreach (var item in CorrectionValues[calibration][MeasurementAlgorithm.RadioFrequencyMode].OrderBy(i => i.Key))
                {
                    if (item.Key <= fSO)
                    {
                        continue;
                    }

                    frequencies.Add(item.Key);
                    realValues.Add(item.Value.Real);
                    imaginaryValues.Add(item.Value.Imaginary);
                }

                // Interpolation only works if there are at least 2 points
                if (frequencies.Count == 1)
                {
                    // Example: a single point at 50 Hz with value 2+3i becomes points at 50 and 51
                    // Hz with the same value, giving a flat line. If the lists are empty, nothing
                    // is added.
                    frequencies.Add(frequencies.First() + 1);
                }
                if (realValues.Count == 1)
                {
                    realValues.Add(realValues.First());
                }
                if (imaginaryValues.Count == 1)
                {
                    imaginaryValues.Add(imaginaryValues.First());
                }

                //interpolate calibration and switchover frequency
                var interpolatedValues = new ConcurrentDictionary<ComplexPart, IInterpolation>();
                // Interpolate.Linear builds a piecewise-linear curve over the collected
                // frequencies, and the real and imaginary parts are interpolated separately.
                interpolatedValues[ComplexPart.Real] = Interpolate.Linear(frequencies, realValues);
                interpolatedValues[ComplexPart.Imaginary] = Interpolate.Linear(frequencies, imaginaryValues);

                // TryAdd keeps an entry another thread may have added meanwhile, and reading it
                // back returns whichever curve was stored.
                InterpolatedValuesForSwitchoverFrequency[fSO].TryAdd(calibration, interpolatedValues);

                return InterpolatedValuesForSwitchoverFrequency[fSO][calibration];
            }

            return incompleteInterpolatedValues;
        }

        /// <summary>
        /// Pre calculates all values for setting devices
        /// </summary>
        /// <param name="suiteId">Measurement suite id on which the precalculation should be executed on</param>
        /// <param name="measurementPoints">measurement points</param>
        /// <param name="switchoverFrequency">Switchover frequency</param>
        /// <param name="shortDelayTime">Short delay time</param>
        /// <param name="rLoad">Load resistance</param>
        internal virtual void PrecalculateCorrectionValues(Guid suiteId, ImmutableList<double> measurementPoints, double switchoverFrequency, double shortDelayTime, double rLoad)
        {
            // Each call builds a fresh dictionary and replaces the suite's entry only at the end,
            // so readers never see a half-filled result.
            var interpolatedCorrectionValues = new Dictionary<CalibrationType, Dictionary<double, Complex>>();

            foreach (var calibMode in CorrectionValues)
            {
                var tempCalib = GetInterpolation(calibMode.Key, switchoverFrequency);
                var interpolatedValues = new Dictionary<double, Complex>();

                foreach (var frequency in measurementPoints)
                {
                    var real = tempCalib[ComplexPart.Real].Interpolate(frequency);
                    var imaginary = tempCalib[ComplexPart.Imaginary].Interpolate(frequency);
                    
                    // Measurement points must be distinct, because a duplicate makes
                    // Dictionary.Add throw.
                    interpolatedValues.Add(frequency, new Complex(real, imaginary));
                }

                interpolatedCorrectionValues[calibMode.Key] = interpolatedValues;
            }

            // Device calibrations keep only the interpolated raw tables; the other subtypes also
            // get the three reflection terms when all three standards are present.
            if (this is not DeviceCalibrationBase 
                && interpolatedCorrectionValues.ContainsKey(CalibrationType.Open) 
                && interpolatedCorrectionValues.ContainsKey(CalibrationType.Short) 
                && interpolatedCorrectionValues.ContainsKey(CalibrationType.Load))
            {
                PrecalculateImpedanceCorrectionValues(measurementPoints, shortDelayTime, rLoad, interpolatedCorrectionValues);
            }

            InterpolatedCalibrationValues[suiteId] = interpolatedCorrectionValues;
        }

        protected internal static void PrecalculateImpedanceCorrectionValues(ImmutableList<double> measurementPoints, double? shortDelayTime, double? rLoad, Dictionary<CalibrationType, Dictionary<double, Complex>> interpolatedCorrectionValues)
        {
            // Returns silently when the delay time or load resistance is missing, leaving no
            // reflection terms, so ApplyReflectionCalibrationFactors then returns without
            // correcting.
            if (!shortDelayTime.HasValue || !rLoad.HasValue)
            {
                return;
            }

            var alphaDict = new Dictionary<double, Complex>();
            var resistRDict = new Dictionary<double, Complex>();
            var resistFDict = new Dictionary<double, Complex>();

            foreach (var frequency in measurementPoints)
            {
                // Phase angle of the short's delay; shortDelayTime is scaled by 1e-12, so it is
                // given in picoseconds. Example: 1 GHz with 10 ps gives −2π·0.01 ≈ −0.0628 rad.
                var f = -2 * Math.PI * frequency * shortDelayTime.Value * 1e-12;
                // r1, r2 and r3 are the ideal reflections of the open (1), the delayed short
                // (−e^{if}) and the load ((R − Rref)/(R + Rref)); a load equal to the reference
                // resistor gives r3 = 0.
                var r1 = new Complex(1, 0);
                var r2 = new Complex(-1, 0) * new Complex(Math.Cos(f), Math.Sin(f));
                var r3 = new Complex((rLoad.Value - ImpedancePostProcessor.ReferenceResistor) / (rLoad.Value + ImpedancePostProcessor.ReferenceResistor), 0);

                SolveImpedanceCalibrationValue(interpolatedCorrectionValues, frequency, r1, r2, r3, alphaDict, resistRDict, resistFDict);
            }

            interpolatedCorrectionValues[CalibrationType.ReflectionRatioAlpha] = alphaDict;
            interpolatedCorrectionValues[CalibrationType.ReflectionFactorOfZR] = resistRDict;
            interpolatedCorrectionValues[CalibrationType.ReflectionFactorOfZF] = resistFDict;
        }

        protected internal static void SolveImpedanceCalibrationValue(Dictionary<CalibrationType, Dictionary<double, Complex>> interpolatedCorrectionValues, double frequency, Complex r1, Complex r2, Complex r3, Dictionary<double, Complex> alphaDict, Dictionary<double, Complex> resistRDict, Dictionary<double, Complex> resistFDict)
        {
            var matrixBuilder = Matrix<Complex>.Build;
            var vectorBuilder = MathNet.Numerics.LinearAlgebra.Vector<Complex>.Build;

            var valuesOpen = interpolatedCorrectionValues[CalibrationType.Open][frequency];
            var valuesShort = interpolatedCorrectionValues[CalibrationType.Short][frequency];
            var valuesLoad = interpolatedCorrectionValues[CalibrationType.Load][frequency];

            // Each row encodes x0 + x1·r + x2·m·r = m for one standard with ideal reflection r and
            // measured value m, giving three linear equations in x0, x1 and x2.
            var firstDataRow = new[] {
                new Complex(1, 0),
                r1,
                valuesOpen * r1
            };

            var secondDataRow = new[] {
                new Complex(1, 0),
                r2,
                valuesShort * r2
            };

            var thirdDataRow = new[] {
                new Complex(1, 0),
                r3,
                valuesLoad * r3
            };

            // With r3 = 0 the load row reduces to x0 = m_load.
            var matrix = matrixBuilder.DenseOfRowArrays(new[] { firstDataRow, secondDataRow, thirdDataRow });
            var vector = vectorBuilder.DenseOfArray(new[] { valuesOpen, valuesShort, valuesLoad });

            var result = matrix.Solve(vector);

            // Dictionary.Add throws if the frequency is already present, so callers pass fresh
            // dictionaries and distinct points.
            alphaDict.Add(frequency, result[1]);
            resistRDict.Add(frequency, -result[0] / result[1]);
            resistFDict.Add(frequency, result[2]);
        }

        #endregion

        public virtual void Reset()
        {
            // Per-suite precalculated values are not touched here; RemoveSuite and
            // ResetInterpolationValues deal with those.
            Disable();
            ResetCorrectionValues();
        }

        public void ResetInterpolationValues(Guid suiteId)
        {
            // Keeps the suite key but empties it, so the next gain lookup misses and recomputes.
            // The reflection path instead returns without correction until a recomputation has
            // run.
            if (InterpolatedCalibrationValues.TryGetValue(suiteId, out var suiteInterpolatedCalibrationValues))
            {
                suiteInterpolatedCalibrationValues.Clear();
            }
            else
            {
                InterpolatedCalibrationValues[suiteId] = new Dictionary<CalibrationType, Dictionary<double, Complex>>();
            }
        }

        public virtual void Disable()
        {
            IsActive = false;
            IsEnabled = false;
        }

        public virtual void RemoveSuite(Guid suiteId)
        {
            if (!InterpolatedCalibrationValues.TryGetValue(suiteId, out var calibrationValues))
            {
                return;
            }

            // Clears the inner dictionary in place before removing the entry, so any other holder
            // of that same dictionary reference also sees it emptied.
            calibrationValues?.Clear();
            InterpolatedCalibrationValues[suiteId] = null;

            InterpolatedCalibrationValues.TryRemove(suiteId, out _);
        }

        public virtual void ResetInterpolation()
        {
            // Only the switchover cache is replaced; correction tables and per-suite values stay
            // as they are.
            InterpolatedValuesForSwitchoverFrequency = new ConcurrentDictionary<double, ConcurrentDictionary<CalibrationType, ConcurrentDictionary<ComplexPart, IInterpolation>>>();
        }

        protected void ResetCorrectionValues()
        {
            CorrectionValues = new Dictionary<CalibrationType, Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>>();
            InterpolatedValuesForSwitchoverFrequency = new ConcurrentDictionary<double, ConcurrentDictionary<CalibrationType, ConcurrentDictionary<ComplexPart, IInterpolation>>>();
        }

        /// <summary>
        /// Loads a MCAL-file from the given path
        /// </summary>
        /// <param name="path">Path to MCAL-file</param>
        /// <returns>Success</returns>
        public virtual async Task<bool> LoadCalibrationAsync(string path)
        {
            IFileContainer fileToLoad = null;

            // A missing file returns false instead of throwing.
            if (File.Exists(path) == false)
            {
                return false;
            }

            // The extension is lowercased before comparing, so a difference only in letter case is
            // accepted; any other extension returns false without opening the file.
            var extension = Path.GetExtension(path)?.ToLower();

            if (extension != Common.MeasurementCalibrationFileExtension)
            {
                return false;
            }

            try
            {
                var fileManager = new FileManager();

                fileToLoad = await fileManager.OpenFileAsync(path).ConfigureAwait(false);

                // The calibration XML is a named entry inside the container. The container is
                // disposed in finally even if reading throws, but exceptions are not caught here.
                var stream = fileToLoad.ReadFile(Common.McalxContentFileName);

                var result = await LoadCalibrationAsync(stream).ConfigureAwait(false);

                return result;
            }
            finally
            {
                fileToLoad?.Dispose();
            }
        }

        /// <summary>
        /// Loads calibration from provided stream
        /// </summary>
        /// <param name="stream">Stream with calibration information</param>
        /// <returns>Success</returns>
        public virtual async Task<bool> LoadCalibrationAsync(Stream stream)
        {
            if (stream == null)
            {
                return false;
            }

            // Rewinds seekable streams so content just written or already read is parsed from the
            // start; non-seekable streams are read from their current position.
            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            using XmlReader reader = XmlReader.Create(stream, GetXmlReaderSettings());

            var result = await LoadCalibrationAsync(reader).ConfigureAwait(false);
            
            reader.Close();

            return result;
        }

        public async Task<bool> LoadCalibrationAsync(XmlReader reader)
        {
            // A reader already positioned on a Calibration element skips the version check.
            // Otherwise the root must carry a FileVersion starting with the first two parts of the
            // current calibration version. Example: version 2.1.0 gives "2.1", so "2.1.4" is
            // accepted and "2.0.9" rejected.
            if (reader.Name != "Calibration")
            {
                reader.ReadToFollowing("Calibrations");

                var version = reader.GetAttribute("FileVersion");

                if (version?.StartsWith(CommonDefinitions.CalibrationVersion.ToString(2)) != true)
                {
                    return false;
                }

                reader.ReadToFollowing("Calibration");
            }

            // Without a parsable Type attribute nothing has been changed and false is returned;
            // after this point the properties are assigned one by one.
            if (Enum.TryParse(reader.GetAttribute("Type"), out CalibrationMode type) is false)
            {
                return false;
            }

            Mode = type;
            Id = Mode == CalibrationMode.FullBand ? VnaCalibrationManager.FullRangeCalibrationId : VnaCalibrationManager.UserRangeCalibrationId;

            // DateTime.Parse throws if Performed is missing or unparsable; it accepts the "u"
            // format written by SaveCalibrationValuesAsync.
            DatePerformed = DateTime.Parse(reader.GetAttribute("Performed"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            var deviceTypeString = reader.GetAttribute("DeviceType");

            var deviceTypeResult = Enum.TryParse<DeviceType>(deviceTypeString, out var deviceTypeValue);

            // An unknown or missing device type falls back to None.
            DeviceType = deviceTypeResult ? deviceTypeValue : DeviceType.None;
            SerialNumber = reader.GetAttribute("SerialNumber");
            
            // Missing or unparsable attributes leave IsEnabled and the overall extrapolation
            // limits at their current values.
            if (bool.TryParse(reader.GetAttribute("IsEnabled"), out var isEnabled))
            {
                IsEnabled = isEnabled;
            }

            if (double.TryParse(reader.GetAttribute("ExtrapolatedLowerFrequency"), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var extrapolatedLowerFrequencyValue))
            {
                ExtrapolatedLowerFrequency = extrapolatedLowerFrequencyValue;
            }

            if (double.TryParse(reader.GetAttribute("ExtrapolatedUpperFrequency"), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var extrapolatedUpperFrequencyValue))
            {
                ExtrapolatedUpperFrequency = extrapolatedUpperFrequencyValue;
            }

            var loadResult = await LoadCalibrationValuesAsync(reader).ConfigureAwait(false);

            return loadResult;
        }

        internal async Task<bool> LoadCalibrationValuesAsync(XmlReader reader)
        {
            // Moves from the Calibration start element to its first child; the loop then walks
            // sibling elements until the closing tag or the end of input.
            await reader.ReadAsync().ConfigureAwait(false);

            while (reader.NodeType != XmlNodeType.EndElement && reader.NodeType != XmlNodeType.None)
            {
                // Elements whose names are not CalibrationType values are skipped whole, so
                // unknown entries do not stop loading.
                if (Enum.TryParse<CalibrationType>(reader.Name, out var calibrationType) == false)
                {
                    await reader.SkipAsync().ConfigureAwait(false);
                    continue;
                }

                if (double.TryParse(reader.GetAttribute("ExtrapolatedLowerFrequency"), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var extrapolatedLowerFrequency))
                {
                    ExtrapolatedLowerFrequencies[calibrationType] = extrapolatedLowerFrequency;
                }

                if (double.TryParse(reader.GetAttribute("ExtrapolatedUpperFrequency"), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var extrapolatedUpperFrequency))
                {
                    ExtrapolatedUpperFrequencies[calibrationType] = extrapolatedUpperFrequency;
                }

                // Reads the nested algorithm → (frequency → complex) dictionary. A null result
                // aborts with false, leaving the types loaded so far in CorrectionValues.
                if (await DictionaryHelper.DeserializeAsync<MeasurementAlgorithm, Dictionary<double, Complex>>(reader, (r) => DictionaryHelper.DeserializeAsync<double, Complex>(r)).ConfigureAwait(false) is not { } correctionValues)
                {
                    return false;
                }

                // A repeated element for the same type replaces the earlier table, and types not
                // in the file keep their existing entries.
                CorrectionValues[calibrationType] = correctionValues;

                // Clears the switchover cache so interpolations are rebuilt from the new tables.
                InterpolatedValuesForSwitchoverFrequency.Clear();
            }

            return true;
        }

        public virtual async Task<bool> SaveCalibrationAsync(string path)
        {
            Stream stream = null;
            IFileContainer file = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                //Set MCAL as extension if there is none or the other one (MCALX) was set
                if (Path.GetExtension(path).ToLower() != Common.MeasurementCalibrationFileExtension)
                {
                    path += Common.MeasurementCalibrationFileExtension;
                }

                var fileManager = new FileManager();

                file = await fileManager.OpenFileAsync(path).ConfigureAwait(false);

                // The XML goes into memory first and is then stored in the container under the
                // content entry name.
                stream = new MemoryStream();

                var saveResult = await SaveCalibrationAsync(stream).ConfigureAwait(false);
                
                file.AddOrUpdate(stream, Common.McalxContentFileName);
                
                // Both the XML write and the container save must succeed. The container is
                // disposed and the memory stream closed afterwards whatever the outcome.
                return saveResult && await file.SaveChangesAsync().ConfigureAwait(false);
            }
            finally
            {
                file?.Dispose();
                stream?.Close();
            }
        }

        public virtual async Task<bool> SaveCalibrationAsync(Stream target)
        {
            if (target == null)
            {
                return false;
            }

            // Uses the same shared settings as the file container.
            using (XmlWriter xmlWriter = XmlWriter.Create(target, GetXmlWriterSettings()))
            {
                await SaveCalibrationAsync(xmlWriter).ConfigureAwait(false);

                xmlWriter.Close();
            }

            if (target.CanSeek)
            {
                // Rewinds so the caller, such as the path overload, can read the XML from the
                // start.
                target.Seek(0, SeekOrigin.Begin);
            }

            return true;
        }

        public async Task<bool> SaveCalibrationAsync(XmlWriter writer)
        {
            if (writer == null)
            {
                return false;
            }

            // Document shape: a Calibrations root with version attributes, wrapping one
            // Calibration element.
            await writer.WriteStartElementAsync(null, "Calibrations", null).ConfigureAwait(false);

            await WriteCalibrationVersionAsync(writer).ConfigureAwait(false);
            await SaveCalibrationValuesAsync(writer).ConfigureAwait(false);

            await writer.WriteEndElementAsync().ConfigureAwait(false);

            await writer.FlushAsync().ConfigureAwait(false);

            return true;
        }

        internal static async Task WriteCalibrationVersionAsync(XmlWriter xmlWriter)
        {
            var version = CommonDefinitions.CalibrationVersion;
            // Writes three version parts, while loading compares only the first two.
            await xmlWriter.WriteAttributeStringAsync(null, "FileVersion", null, version.ToString(3)).ConfigureAwait(false);

            // Attention! `Assembly.GetEntryAssembly()` will not work in the setup environment.
            // `Assembly.GetEntryAssembly()` will return the assembly of the executing setup binary and 
            // not the assembly, from which the setup was started.
            var assembly = Assembly.GetEntryAssembly();

            // Falls back to an empty Version, written as "0.0", when there is no entry assembly.
            var softwareVersion = assembly != null ? assembly.GetName().Version : new Version();

            await xmlWriter.WriteAttributeStringAsync(null, "SoftwareVersion", null, softwareVersion.ToString()).ConfigureAwait(false);
        }

        internal static XmlReaderSettings GetXmlReaderSettings()
        {
            return FileContainerBase.XmlReaderSettings;
        }

        internal static XmlWriterSettings GetXmlWriterSettings()
        {
            return FileContainerBase.XmlWriterSettings;
        }

        internal virtual async Task SaveCalibrationValuesAsync(XmlWriter writer)
        {
            // Element layout read back by LoadCalibrationAsync(XmlReader) for the attributes and
            // LoadCalibrationValuesAsync for the children.
            await writer.WriteStartElementAsync(null, "Calibration", null).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "Type", null, Mode.ToString("G")).ConfigureAwait(false);
            // The "u" format is parsed back on load with invariant culture and round-trip kind.
            await writer.WriteAttributeStringAsync(null, "Performed", null, DatePerformed.ToString("u")).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "DeviceType", null, DeviceType.ToString()).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "SerialNumber", null, SerialNumber).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "IsEnabled", null, IsEnabled.ToString()).ConfigureAwait(false);

            foreach (var typeWithValues in CorrectionValues)
            {
                // One child element per calibration type, named after the enum value so the loader
                // can parse the name back.
                await writer.WriteStartElementAsync(null, typeWithValues.Key.ToString(), null).ConfigureAwait(false);

                if (ExtrapolatedLowerFrequencies.ContainsKey(typeWithValues.Key))
                {
                    // Per-type limits use invariant culture to match the invariant parsing in
                    // LoadCalibrationValuesAsync.
                    var extrapolatedLowerFrequencyValue = ExtrapolatedLowerFrequencies[typeWithValues.Key].ToString(CultureInfo.InvariantCulture);
                    await writer.WriteAttributeStringAsync(null, "ExtrapolatedLowerFrequency", null, extrapolatedLowerFrequencyValue).ConfigureAwait(false);
                }

                if (ExtrapolatedUpperFrequencies.ContainsKey(typeWithValues.Key))
                {
                    var extrapolatedUpperFrequencyValue = ExtrapolatedUpperFrequencies[typeWithValues.Key].ToString(CultureInfo.InvariantCulture);
                    await writer.WriteAttributeStringAsync(null, "ExtrapolatedUpperFrequency", null, extrapolatedUpperFrequencyValue)
                        .ConfigureAwait(false);
                }

                // Frequencies inside each algorithm table are written in ascending order.
                await DictionaryHelper.SerializeAsync(typeWithValues.Value, writer, (w, v) => 
                    DictionaryHelper.SerializeAsync(v.OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value), w)).ConfigureAwait(false);

                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }

            await writer.WriteEndElementAsync().ConfigureAwait(false);

            await writer.FlushAsync().ConfigureAwait(false);
        }

        private bool IsValidDeviceTypeForCalibration(DeviceType type, DeviceType? actualType)
        {
            // None matches any device; otherwise HMB2, HSM2 and A2600 count as interchangeable, as
            // do HSM2B and A2600XL, and any other pairing or a null actual type returns false.
            if (type == DeviceType.None)
            {
                return true;
            }

            if ((type == DeviceType.HMB2 || type == DeviceType.HSM2 || type == DeviceType.A2600)
                && actualType != null && (actualType == DeviceType.HMB2 || actualType == DeviceType.HSM2 || actualType == DeviceType.A2600))
            {
                return true;
            }

            if ((type == DeviceType.HSM2B || type == DeviceType.A2600XL)
                && actualType != null && (actualType == DeviceType.HSM2B || actualType == DeviceType.A2600XL))
            {
                return true;
            }


            return false;
        }

        private bool IsValidDeviceGroupForCalibration(DeviceType type)
        {
            // Only None is accepted as a valid group.
            if (type == DeviceType.None)
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
