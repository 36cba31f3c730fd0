/*
 * Copies calibration values in both directions between device-side tables and calibrator-side
 * GainPhaseMemoryCollection objects. Device tables are keyed by frequency and hold either gain and
 * phase or complex values, in some overloads split into SlowSweep and FastSweep tables. The
 * calibrator side is keyed by Parameter and holds complex values. In every overload, the lowest
 * key on one side is matched to the lowest key on the other side, even when the two values differ.
 * Derived classes implement the two abstract synchronize methods and call these static helpers.
 */
using SolbeLor.BaseCalibrator;
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseMidLayer.Calibration.Serialization;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal abstract class SynchronizeResultsBase : IApplyCalibratorValues
    {
        #region Fields
        /// <summary>
        /// The order matters in the device-to-calibrator overloads: if a frequency appears in both
        /// sweep tables, the FastSweep value is written last and wins.
        /// </summary>
        private static readonly List<MeasurementAlgorithm> measurementAlgorithms =
            [MeasurementAlgorithm.SlowSweep, MeasurementAlgorithm.FastSweep];

        #endregion Fields

        #region Methods

        /// <summary>
        /// Fills the derived class's calibrator collections from the device calibration data.
        /// </summary>
        public abstract void SynchronizeFromDeviceData(Bode500CalibrationData deviceData);

        /// <summary>
        /// Writes the derived class's calibrator collections back into the device calibration data.
        /// </summary>
        public abstract void SynchronizeToDeviceData(Bode500CalibrationData deviceData);


        #region SynchronizeFromDeviceData 

        /// <summary>
        /// Converts each gain/phase point of both sweep tables to a complex number and stores it
        /// under the matching calibrator parameter.
        /// </summary>
        protected static void ConvertData(
            CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionaryGainPhase, GainPhaseLimits>
                convertFrom, GainPhaseMemoryCollection<double> convertTo)
        {
            // Only the SlowSweep table supplies the lowest device key. A FastSweep entry is
            // redirected only if its key equals that value. First() throws on an empty table or
            // collection.
            var firstKeyDevice = convertFrom[MeasurementAlgorithm.SlowSweep].OrderBy(kv => kv.Key).First().Key;
            var firstKeyCalibrator = convertTo.OrderBy(kv => kv.Parameter).First().Parameter;
            measurementAlgorithms.ForEach(algorithm =>
                convertFrom[algorithm].ToList().ForEach(kv =>
                {
                    // For example, if the lowest device key is 10 and the lowest calibrator
                    // parameter is 9.5, the value at 10 is written to entry 9.5.
                    var key = kv.Key == firstKeyDevice ? firstKeyCalibrator : kv.Key;
                    convertTo[key].ComplexValue = kv.Value.ToComplex();
                }));
        }

        /// <summary>
        /// Converts calibrator values back to gain and phase. The sweep table is chosen by
        /// frequency, so entries the device table lacks are logged rather than added.
        /// </summary>
        protected static void ConvertData(GainPhaseMemoryCollection<double> convertFrom,
            CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionaryGainPhase, GainPhaseLimits>
                convertTo, double switchoverFrequency)
        {
            var firstKeyCalibrator = convertFrom.OrderBy(kv => kv.Parameter).First().Parameter;
            var firstKeyDevice = convertTo[MeasurementAlgorithm.SlowSweep].OrderBy(kv => kv.Key).First().Key;
            convertFrom.ToList().ForEach(kv =>
            {
                // The test is inclusive. With a switchover of 1e6, a parameter of 1e6 goes to
                // SlowSweep and 1.5e6 goes to FastSweep. The choice uses the parameter before the
                // first-key remapping.
                var algorithm = kv.Parameter <= switchoverFrequency
                    ? MeasurementAlgorithm.SlowSweep
                    : MeasurementAlgorithm.FastSweep;
                var key = kv.Parameter;
                // This undoes the remapping from the other direction: calibrator 9.5 goes back to
                // device key 10.
                if (key == firstKeyCalibrator)
                    key = firstKeyDevice;
                if (convertTo[algorithm].ContainsKey(key))
                {
                    // The magnitude goes through ToDB, and the phase, which Complex gives in
                    // radians, goes through ToDegree.
                    convertTo[algorithm][key].Gain = kv.ComplexValue.Magnitude.ToDB();
                    convertTo[algorithm][key].Phase = kv.ComplexValue.Phase.ToDegree();
                }
                else
                {
                    // A missing key only logs a warning. The loop continues with the remaining
                    // points.
                    Log.Write(() => string.Format(Resources.MissingKey, key), nameof(LogCategory.Generic),
                        LogLevel.Warning);
                }
            });
        }

        /// <summary>
        /// Works like the gain/phase overload, but copies the complex values unchanged.
        /// </summary>
        protected static void ConvertData(
            CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>, Complex>
            convertFrom, GainPhaseMemoryCollection<double> convertTo)
        {
            var firstKeyDevice = convertFrom[MeasurementAlgorithm.SlowSweep].OrderBy(kv => kv.Key).First().Key;
            var firstKeyCalibrator = convertTo.OrderBy(kv => kv.Parameter).First().Parameter;
            measurementAlgorithms.ForEach(algorithm =>
                convertFrom[algorithm].ToList().ForEach(kv =>
                {
                    var key = kv.Key == firstKeyDevice ? firstKeyCalibrator : kv.Key;
                    convertTo[key].ComplexValue = kv.Value.Value;
                }));
        }


        /// <summary>
        /// Works like the gain/phase reverse overload, but stores the complex value directly.
        /// </summary>
        protected static void ConvertData(GainPhaseMemoryCollection<double> convertFrom,
            CalibrationValuesDictionary<MeasurementAlgorithm, CalibrationValuesDictionary<double, ComplexCalibrationPoint, Complex>, Complex>
                convertTo, double switchoverFrequency)
        {
            var firstKeyDevice = convertTo[MeasurementAlgorithm.SlowSweep].OrderBy(kv => kv.Key).First().Key;
            var firstKeyCalibrator = convertFrom.OrderBy(kv => kv.Parameter).First().Parameter;
            convertFrom.ToList().ForEach(kv =>
            {
                var algorithm = kv.Parameter <= switchoverFrequency
                    ? MeasurementAlgorithm.SlowSweep
                    : MeasurementAlgorithm.FastSweep;
                var key = kv.Parameter;
                if (key == firstKeyCalibrator)
                    key = firstKeyDevice;
                // The value is assigned only when the device table already holds the key.
                // Otherwise the warning is logged.
                if (convertTo[algorithm].ContainsKey(key))
                    convertTo[algorithm][key].Value = kv.ComplexValue;
                else
                    Log.Write(() => string.Format(Resources.MissingKey, key), nameof(LogCategory.Generic),
                        LogLevel.Warning);
            });
        }

        /// <summary>
        /// Single-table version with no sweep split: the lowest device key still maps to the lowest
        /// calibrator parameter.
        /// </summary>
        protected static void ConvertData(CalibrationValuesDictionaryGainPhase convertFrom,
            GainPhaseMemoryCollection<double> convertTo)
        {
            var firstKeyDevice = convertFrom.OrderBy(kv => kv.Key).First().Key;
            var firstKeyCalibrator = convertTo.OrderBy(kv => kv.Parameter).First().Parameter;
            // ToList is needed to reach List.ForEach.
            convertFrom.ToList().ForEach(kv =>
            {
                var key = kv.Key == firstKeyDevice ? firstKeyCalibrator : kv.Key;
                convertTo[key].ComplexValue = kv.Value.ToComplex();
            });
        }

        /// <summary>
        /// Single-table reverse conversion: no switchover is needed, and unknown keys are logged
        /// and skipped.
        /// </summary>
        protected static void ConvertData(GainPhaseMemoryCollection<double> convertFrom,
            CalibrationValuesDictionaryGainPhase convertTo)
        {
            var firstKeyCalibrator = convertFrom.OrderBy(kv => kv.Parameter).First().Parameter;
            var firstKeyDevice = convertTo.OrderBy(kv => kv.Key).First().Key;
            convertFrom.ToList().ForEach(kv =>
            {
                var key = kv.Parameter;
                if (key == firstKeyCalibrator)
                    key = firstKeyDevice;
                if (convertTo.ContainsKey(key))
                {
                    convertTo[key].Gain = kv.ComplexValue.Magnitude.ToDB();
                    convertTo[key].Phase = kv.ComplexValue.Phase.ToDegree();
                }
                else
                {
                    Log.Write(() => string.Format(Resources.MissingKey, key), nameof(LogCategory.Generic),
                        LogLevel.Warning);
                }
            });
        }

        #endregion SynchronizeFromDeviceData

        #endregion Methods

    }
}
