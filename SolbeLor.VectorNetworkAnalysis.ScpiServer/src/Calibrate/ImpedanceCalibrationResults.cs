/*
 * Exposes the impedance calibration data held by a calibrator and copies the alpha, RR and RF
 * tables between the calibrator's results and a Bode500CalibrationData image. Type checks pick the
 * source. Bode500 calibrator and memory mapping types supply the switchover frequency,
 * frequencies, coefficient tables and gains. Bode100MemoryMappingBase supplies the open and short
 * taus, the deviation lists and their frequencies. When the type does not match, getters return
 * empty collections or NaN, SwitchoverFrequency throws, and setters do nothing. The dictionary
 * getters build a new dictionary on each read, so editing the returned dictionary does not change
 * the calibrator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SolbeLor.Bode100.Calibrator.MemoryMapping;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.Calibrator.MemoryMapping;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCalibrator.MemoryMapping;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class ImpedanceCalibrationResults : SynchronizeResultsBase
    {
        /// <summary>
        /// Throws NotSupportedException for calibrators that are not Bode500Calibrator, and
        /// SynchronizeToDeviceData reads this value.
        /// </summary>
        public double SwitchoverFrequency => (Calibrator as Bode500Calibrator)?.SwitchoverFrequency ?? throw new NotSupportedException();
        public List<double> Frequencies => (Calibrator.Results as Bode500MemoryMapping)?.ImpedanceCalibrationFrequencies ?? new();

        /// <summary>
        /// ToDictionary throws if two entries share the same Parameter.
        /// </summary>
        public Dictionary<double, Complex> Alpha =>
            (Calibrator.Results as Bode500MemoryMapping)?.ImpedanceCalibrationAlpha.ToDictionary(kv => kv.Parameter, kv => kv.ComplexValue) ?? new();

        public Dictionary<double, Complex> RR =>
            (Calibrator.Results as Bode500MemoryMapping)?.ImpedanceCalibrationRR.ToDictionary(kv => kv.Parameter, kv => kv.ComplexValue) ?? new();

        public Dictionary<double, Complex> RF =>
            (Calibrator.Results as Bode500MemoryMapping)?.ImpedanceCalibrationRF.ToDictionary(kv => kv.Parameter, kv => kv.ComplexValue) ?? new();

        /// <summary>
        /// The comparison with true covers both a non-Bode500 calibrator, where the
        /// null-conditional yields null, and an empty collection; either one gives a new empty
        /// dictionary.
        /// </summary>
        public Dictionary<double, Complex> GainOpen => (Calibrator as Bode500Calibrator)?.ExternalElementsImpedanceCalibrationOpen.Any() == true
                ? (Calibrator as Bode500Calibrator)?.ExternalElementsImpedanceCalibrationOpen.ToDictionary(kv => kv.Key, kv => kv.Value)
                : new();

        public Dictionary<double, Complex> GainShort => (Calibrator as Bode500Calibrator)?.ExternalElementsImpedanceCalibrationShort.Any() == true
                ? (Calibrator as Bode500Calibrator)?.ExternalElementsImpedanceCalibrationShort.ToDictionary(kv => kv.Key, kv => kv.Value)
                : new();

        public Dictionary<double, Complex> GainLoad => (Calibrator as Bode500Calibrator)?.ExternalElementsImpedanceCalibrationLoad.Any() == true
                ? (Calibrator as Bode500Calibrator)?.ExternalElementsImpedanceCalibrationLoad.ToDictionary(kv => kv.Key, kv => kv.Value)
                : new();

        public double OpenTau
        {
            // NaN marks a results object that is not Bode100MemoryMappingBase. The setter ignores
            // writes in that case.
            get => (Calibrator.Results as Bode100MemoryMappingBase)?.ReflectionOpenTau ?? double.NaN;
            set
            {
                if (Calibrator.Results is Bode100MemoryMappingBase calibratorMemoryMapping)
                {
                    calibratorMemoryMapping.ReflectionOpenTau = value;
                }
            }
        }

        public double ShortTau
        {
            get => (Calibrator.Results as Bode100MemoryMappingBase)?.ReflectionShortTau ?? double.NaN;
            set
            {
                if (Calibrator.Results is Bode100MemoryMappingBase calibratorMemoryMapping)
                {
                    calibratorMemoryMapping.ReflectionShortTau = value;
                }
            }
        }

        public IList<Complex> LoadDeviations
        {
            // The getter lists values in ascending Parameter order. The setter pairs values with
            // DeviationFrequencies by position.
            get => (Calibrator.Results as Bode100MemoryMappingBase) == null
                    ? Array.Empty<Complex>()
                    : OrderValues((Calibrator.Results as Bode100MemoryMappingBase)!.ReflectionLoadDeviations);

            set
            {
                if (Calibrator.Results is Bode100MemoryMappingBase calibratorMemoryMapping)
                {
                    calibratorMemoryMapping.ReflectionLoadDeviations.AddDictionary(ToDictionary(value));
                }
            }
        }
        public IList<Complex> OpenDeviations
        {
            get => (Calibrator.Results as Bode100MemoryMappingBase) == null
                    ? Array.Empty<Complex>()
                    : OrderValues((Calibrator.Results as Bode100MemoryMappingBase)!.ReflectionOpenDeviations);

            set
            {
                if (Calibrator.Results is Bode100MemoryMappingBase calibratorMemoryMapping)
                {
                    calibratorMemoryMapping.ReflectionOpenDeviations.AddDictionary(ToDictionary(value));
                }
            }
        }

        public IList<Complex> ShortDeviations
        {
            get => (Calibrator.Results as Bode100MemoryMappingBase) == null
                    ? Array.Empty<Complex>()
                    : OrderValues((Calibrator.Results as Bode100MemoryMappingBase)!.ReflectionShortDeviations);

            set
            {
                if (Calibrator.Results is Bode100MemoryMappingBase calibratorMemoryMapping)
                {
                    calibratorMemoryMapping.ReflectionShortDeviations.AddDictionary(ToDictionary(value));
                }
            }
        }

        /// <summary>
        /// These frequencies are the keys the deviation setters use through ToDictionary.
        /// </summary>
        public IList<double> DeviationFrequencies => (Calibrator.Results as Bode100MemoryMappingBase) == null
                ? Array.Empty<double>()
                : (Calibrator.Results as Bode100MemoryMappingBase)!.ImpedanceCalibrationFrequencies;

        public ImpedanceCalibrationResults(ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }

        /// <summary>
        /// Sorts the entries by Parameter in ascending order and keeps only their complex values,
        /// in a new list.
        /// </summary>
        private static IList<Complex> OrderValues<TParameter>(IEnumerable<ReflectionFactorMemoryObject<TParameter>> memoryObject)
        {
            return memoryObject.OrderBy(kv => kv.Parameter).Select(kv => kv.ComplexValue).ToList();
        }

        private ICalibrator Calibrator { get; }

        /// <summary>
        /// Zip stops at the shorter sequence. For example, three frequencies and two values give
        /// two entries, and the third frequency is left out. Duplicate frequencies make
        /// ToDictionary throw.
        /// </summary>
        private Dictionary<double, Complex> ToDictionary(IEnumerable<Complex> list)
        {
            return DeviationFrequencies.Zip(list, (k, v) => new {k, v}).ToDictionary(x => x.k, x => x.v);
        }

        /// <summary>
        /// SwitchoverFrequency is evaluated as an argument before the first ConvertData call. For a
        /// non-Bode500 calibrator the method therefore throws before any table is copied. Only this
        /// direction passes the switchover frequency to the base class's ConvertData.
        /// </summary>
        public override void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Log.Write(() => "ImpedanceCalibrationResults.SynchronizeToDeviceData ...", "Generic", LogLevel.Info);

            ConvertData(Calibrator.Results.ImpedanceCalibrationAlpha,
                deviceData.DeviceCalibration.ImpedanceCalibrationAlpha, SwitchoverFrequency);
            ConvertData(Calibrator.Results.ImpedanceCalibrationRR,
                deviceData.DeviceCalibration.ImpedanceCalibrationRR, SwitchoverFrequency);
            ConvertData(Calibrator.Results.ImpedanceCalibrationRF,
                deviceData.DeviceCalibration.ImpedanceCalibrationRF, SwitchoverFrequency);
        }

        /// <summary>
        /// This direction passes no switchover frequency. It copies the device's alpha, RR and RF
        /// tables into the calibrator's results in that order.
        /// </summary>
        public override void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            ConvertData(deviceData.DeviceCalibration.ImpedanceCalibrationAlpha,
                Calibrator.Results.ImpedanceCalibrationAlpha);
            ConvertData(deviceData.DeviceCalibration.ImpedanceCalibrationRR,
                Calibrator.Results.ImpedanceCalibrationRR);
            ConvertData(deviceData.DeviceCalibration.ImpedanceCalibrationRF,
                Calibrator.Results.ImpedanceCalibrationRF);
        }
    }
}
