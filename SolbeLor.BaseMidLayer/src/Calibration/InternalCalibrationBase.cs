/*
 * Base for internal calibrations bound to a DeviceCalibrationBase. Construction creates an empty
 * input-voltage map and, when a device calibration is given, loads synchronously through
 * LoadCalibrationAsync with a null path. Path-based save and load here report false, and Reset
 * clears the correction values. PrecalculateCorrectionValues combines correction curves with the
 * device's interpolated open, short and load values and stores the result per suite.
 */
using MathNet.Numerics.Interpolation;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using Exceptions = SolbeLor.BaseCommon.ResourceLibrary.Exceptions;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Numerics;

namespace SolbeLor.BaseMidLayer.Calibration
{
    internal abstract class InternalCalibrationBase : CalibrationBase
    {
        #region Fields
        private bool _finished;
        private Dictionary<InputVoltageCalibration, double>? _inputVoltage;
        #endregion

        #region Properties
        #region Overrides of CalibrationBase
        /// <summary>
        /// Reported as disabled, so PrecalculateCorrectionValues skips its combination block unless
        /// a derived class overrides this.
        /// </summary>
        public override bool IsEnabled => false;
        #endregion

        public bool Finished
        {
            get => _finished;
            protected set => SetField(ref _finished, value);
        }

        /// <summary>
        /// Set once in the constructor and may be null; PrecalculateCorrectionValues dereferences
        /// it, so it must be non-null there.
        /// </summary>
        public DeviceCalibrationBase DeviceCalibration { get; }

        protected internal Dictionary<InputVoltageCalibration, double>? InputVoltage
        {
            get => _inputVoltage;
            protected set => SetField(ref _inputVoltage, value);
        }
        #endregion

        #region Constructors
        protected InternalCalibrationBase(DeviceCalibrationBase deviceCalibration) 
            : base(null, CalibrationMultiMode.Auto)
        {
            DeviceCalibration = deviceCalibration;
            // Starts as an empty map, so InputVoltage is non-null after construction.
            InputVoltage = new Dictionary<InputVoltageCalibration, double>();

            // Loading happens only with a device calibration; LoadCalibrationAsync is virtual, so
            // an override runs here before the derived constructor body.
            if (DeviceCalibration is not null)
            {
                LoadInternalCalibration();
            }
        }
        #endregion

        #region Functions
        #region Runtime
        public abstract void RunCalibration(MeasurementTaskHandler taskHandler, Action<double>? statusCallback = null);
        #endregion

        #region Save & load
        public override void Reset()
        {
            ResetCorrectionValues();
        }
        
        public override Task<bool> LoadCalibrationAsync(string? path)
        {
            // Completes with false without reading anything; the path argument is ignored.
            return Task.FromResult(false);
        }
        
        public override Task<bool> SaveCalibrationAsync(string path)
        {
            return Task.FromResult(false);
        }
        
        internal abstract string GetInternalCalibrationPath();
        #endregion

        #region Adapt existing calibration
        /// <summary>
        /// Adapts the external corrections to the present internal calibration
        /// </summary>
        internal override void PrecalculateCorrectionValues(Guid suiteId, ImmutableList<double> measurementPoints,
            double switchoverFrequency, double shortDelayTime, double rLoad)
        {
            // Starts empty; while IsEnabled is false it is stored unchanged, replacing earlier
            // values for the suite.
            var adjustedCorrectionValues = new Dictionary<CalibrationType, Dictionary<double, Complex>>();
            var deviceInterpolated = DeviceCalibration.InterpolatedCalibrationValues;

            // Module calibrated
            if (IsEnabled) // Module is enabled, just external module corrections
            {
                foreach (var item in CorrectionValues)
                {
                    // Separate interpolators for the real and imaginary parts of this correction
                    // type, chosen using the switchover frequency.
                    var interpolations = GetInterpolation(item.Key, switchoverFrequency);

                    var interpolated = new Dictionary<double, Complex>();

                    foreach (var measurementPoint in measurementPoints)
                    {
                        var real = interpolations[ComplexPart.Real].Interpolate(measurementPoint);
                        var imaginary = interpolations[ComplexPart.Imaginary].Interpolate(measurementPoint);
                        // Add throws ArgumentException if measurementPoints holds a value twice;
                        // for example, points 100 and 1000 give a two-entry map per correction
                        // type.
                        interpolated.Add(measurementPoint, new Complex(real, imaginary));
                    }

                    adjustedCorrectionValues[item.Key] = interpolated;
                }

                var reflectionRatioAlpha = new Dictionary<double, Complex>();
                var reflectionFactorOfZr = new Dictionary<double, Complex>();
                var reflectionFactorOfZf = new Dictionary<double, Complex>();

                foreach (var measurementPoint in measurementPoints)
                {
                    // Each point must already exist in the device's interpolated values for this
                    // suite, or the indexer throws KeyNotFoundException.
                    var open = deviceInterpolated[suiteId][CalibrationType.Open][measurementPoint];
                    var @short = deviceInterpolated[suiteId][CalibrationType.Short][measurementPoint];
                    var load = deviceInterpolated[suiteId][CalibrationType.Load][measurementPoint];

                    // Receives the corrections built above and the three reflection maps, which
                    // are stored under their calibration types once the loop ends.
                    SolveImpedanceCalibrationValue(adjustedCorrectionValues, measurementPoint, open, @short, load,
                        reflectionRatioAlpha, reflectionFactorOfZr, reflectionFactorOfZf);
                }

                adjustedCorrectionValues[CalibrationType.ReflectionRatioAlpha] = reflectionRatioAlpha;
                adjustedCorrectionValues[CalibrationType.ReflectionFactorOfZR] = reflectionFactorOfZr;
                adjustedCorrectionValues[CalibrationType.ReflectionFactorOfZF] = reflectionFactorOfZf;
            }

            // Indexer assignment replaces any earlier entry for the same suite rather than
            // merging.
            InterpolatedCalibrationValues[suiteId] = adjustedCorrectionValues;
        }
        #region Load
        internal bool LoadInternalCalibration()
        {
            try
            {
                // Blocks until the load task finishes; the cast selects the string? overload.
                return AsyncPump.Run(() => LoadCalibrationAsync((string?)null));
            }
            catch (Exception ex)
            {
                // Any exception is logged at error level and turned into false, so a failed load
                // does not abort construction.
                Log.Write(() => Exceptions.UnhandledException, "Calibration", LogLevel.Error, this, ex);

                return false;
            }
        }
        #endregion

        #endregion

        #endregion
    }
}
