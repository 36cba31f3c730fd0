/*
 * Exposes the gain/phase results in the calibrator's results, branching on the memory mapping
 * type: Bode100MemoryMappingBase, Bode500MemoryMapping, or anything else. For other types, getters
 * return NaN or an empty list, while the delay setters throw NotSupportedException.
 * Synchronization moves the internal and external delays and correction tables to and from device
 * calibration data through ConvertData. Writing passes SwitchoverFrequency, which only a
 * Bode500Calibrator provides, so writing throws for other calibrators.
 */
using System.Linq;
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.Bode100.Calibrator.MemoryMapping;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.Calibrator.MemoryMapping;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using SolbeLor.BaseCalibrator.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class GainPhaseCalibrationResults : SynchronizeResultsBase
    {
        /// <summary>
        /// Only a Bode500Calibrator supplies this; any other calibrator throws
        /// NotSupportedException.
        /// </summary>
        public double SwitchoverFrequency
        {
            get
            {
                if (Calibrator is Bode500Calibrator bode500)
                    return bode500.SwitchoverFrequency;
                throw new NotSupportedException();
            }
        }

        public override void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Log.Write(() => "GainPhaseCalibrationResults.SynchronizeToDeviceData ...");

            // This assignment happens before SwitchoverFrequency is read on the next line, so with
            // a calibrator other than Bode500Calibrator it has already taken effect when the
            // exception is thrown.
            deviceData.DeviceCalibration.GainPhaseInternalDelay.Value = InternalCorrectionDelay;
            ConvertData(Calibrator.Results.GainPhaseInternalCorrectionValues, deviceData.DeviceCalibration.GainPhaseInternal, SwitchoverFrequency);

            deviceData.DeviceCalibration.GainPhaseExternalDelay.Value = CorrectionDelay;
            ConvertData(Calibrator.Results.GainPhaseCorrectionValues, deviceData.DeviceCalibration.GainPhaseExternal, SwitchoverFrequency);
        }
        public override void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            // The private setter throws NotSupportedException unless Results is a Bode100 or
            // Bode500 mapping, so loading stops here for other types.
            InternalCorrectionDelay = deviceData.DeviceCalibration.GainPhaseInternalDelay.Value;
            ConvertData(deviceData.DeviceCalibration.GainPhaseInternal, Calibrator.Results.GainPhaseInternalCorrectionValues);

            CorrectionDelay = deviceData.DeviceCalibration.GainPhaseExternalDelay.Value;
            ConvertData(deviceData.DeviceCalibration.GainPhaseExternal, Calibrator.Results.GainPhaseCorrectionValues);
        }

        public double CorrectionDelay
        {
            get
            {
                // The Bode100 mapping is tested first; a non-matching type falls through to the
                // Bode500 test and then to NaN.
                if (Calibrator.Results is Bode100MemoryMappingBase bode100)
                    return bode100.GainCorrectionDelay;
                if (Calibrator.Results is Bode500MemoryMapping bode500)
                    return bode500.GainCorrectionDelay;
                return double.NaN;
            }
            private set
            {
                if (Calibrator.Results is Bode100MemoryMappingBase bode100)
                    bode100.GainCorrectionDelay = value;
                else if (Calibrator.Results is Bode500MemoryMapping bode500)
                    bode500.GainCorrectionDelay = value;
                else throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Only Bode100-style mappings have a value at zero; every other type reports NaN.
        /// </summary>
        public double CorrectionAtZero
        {
            get
            {
                if (Calibrator.Results is Bode100MemoryMappingBase bode100)
                    return bode100.GainCorrectionAtZero;
                return double.NaN;
            }
        }
        public IList<Complex> ReadCorrectionValues()
        {
            // Sorting by each entry's Parameter in ascending order makes the list order
            // independent of how the entries are stored.
            return (from kv in Calibrator.Results.GainPhaseCorrectionValues orderby kv.Parameter select kv.ComplexValue).ToList();
        }


        public double InternalCorrectionAtZero
        {
            get
            {
                if (Calibrator.Results is Bode100MemoryMappingBase bode100)
                    return bode100.GainCorrectionInternalAtZero;
                return double.NaN;
            }
        }
        public double InternalCorrectionDelay
        {
            get
            {
                if (Calibrator.Results is Bode100MemoryMappingBase bode100)
                    return bode100.GainCorrectionInternalDelay;
                if (Calibrator.Results is Bode500MemoryMapping bode500)
                    return bode500.GainCorrectionInternalDelay;
                return double.NaN;
            }
            private set
            {
                if (Calibrator.Results is Bode100MemoryMappingBase bode100)
                    bode100.GainCorrectionInternalDelay = value;
                else if (Calibrator.Results is Bode500MemoryMapping bode500)
                    bode500.GainCorrectionInternalDelay = value;
                else throw new NotSupportedException();
            }
        }

        public IList<Complex> ReadInternalCorrectionValues()
        {
            // Other mapping types yield an empty array instead of NaN or an exception.
            if (Calibrator.Results is Bode100MemoryMappingBase _ || Calibrator.Results is Bode500MemoryMapping _)
                return (from kv in Calibrator.Results.GainPhaseInternalCorrectionValues orderby kv.Parameter select kv.ComplexValue).ToList();
            return Array.Empty<Complex>();
        }

        /// <summary>
        /// Returns the calibrator's list directly, not a sorted or filtered view.
        /// </summary>
        public List<double> CalibrationFrequencies => Calibrator.Results.GainPhaseCalibrationFrequencies;

        public GainPhaseCalibrationResults(ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }

        private ICalibrator Calibrator { get; }
    }
}
