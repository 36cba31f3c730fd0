/*
 * Mirrors the two AC input time corrections between the calibrator's result memory map and a
 * Bode500CalibrationData object. Channel1Correction and Channel2Correction look at the runtime
 * type of Calibrator.Results on every access. A Bode100MemoryMappingBase maps them to the
 * ACInputTimeDeviation fields, and a Bode500MemoryMapping maps them to the ACInputTime fields.
 * SynchronizeToDeviceData reads through the getters, while SynchronizeFromDeviceData writes
 * through the private setters. For any other results type, a read yields NaN but a write throws
 * NotSupportedException.
 */
using JetBrains.Annotations;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.Bode100.Calibrator.MemoryMapping;
using SolbeLor.Bode500.Calibrator.MemoryMapping;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Tools.Common;
using System;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class ACHighPassCalibrationResults : SynchronizeResultsBase
    {
        public override void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Log.Write(() => $"ACHighPassCalibrationResults.SynchronizeToDeviceData ...", "Generic", LogLevel.Info);
            // With an unsupported results type the getters return NaN, so NaN is written here
            // instead of an exception being raised.
            deviceData.DeviceCalibration.AcInputTimeCH1.Value = Channel1Correction;
            deviceData.DeviceCalibration.AcInputTimeCH2.Value = Channel2Correction;
        }

        public override void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            // If the results type is unsupported, the setter throws on this first assignment, so
            // neither channel is changed.
            Channel1Correction = deviceData.DeviceCalibration.AcInputTimeCH1.Value;
            Channel2Correction = deviceData.DeviceCalibration.AcInputTimeCH2.Value;
        }

        /// <summary>
        /// No correction value is cached in this class; every property access goes back to
        /// Calibrator.Results.
        /// </summary>
        [NotNull]
        private ICalibrator Calibrator { get; }

        public double Channel1Correction
        {
            get
            {
                // The first matching pattern wins, so a results object matching both types would
                // take the Bode100MemoryMappingBase branch.
                switch (Calibrator.Results)
                {
                    case Bode100MemoryMappingBase deviceMapping:
                        return deviceMapping.ACInputTimeDeviationCh1;
                    case Bode500MemoryMapping deviceMapping:
                        return deviceMapping.ACInputTimeCh1;
                    default:
                        // NaN marks an unknown results type, so reads never throw.
                        return double.NaN;
                }
            }
            private set
            {
                switch (Calibrator.Results)
                {
                    case Bode100MemoryMappingBase deviceMapping:
                        deviceMapping.ACInputTimeDeviationCh1 = value;
                        break;
                    case Bode500MemoryMapping deviceMapping:
                        deviceMapping.ACInputTimeCh1 = value;
                        break;
                    default:
                        // Unlike the getter, an unknown results type makes a write fail rather
                        // than be ignored.
                        throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Same dispatch as Channel1Correction, using the channel 2 fields of each mapping.
        /// </summary>
        public double Channel2Correction
        {
            get
            {
                switch (Calibrator.Results)
                {
                    case Bode100MemoryMappingBase deviceMapping: 
                        return deviceMapping.ACInputTimeDeviationCh2;
                    case Bode500MemoryMapping deviceMapping: 
                        return deviceMapping.ACInputTimeCh2;
                    default:
                        return double.NaN;
                }
            }
            private set
            {
                switch (Calibrator.Results)
                {
                    case Bode100MemoryMappingBase deviceMapping: 
                        deviceMapping.ACInputTimeDeviationCh2 = value;
                        break;
                    case Bode500MemoryMapping deviceMapping: 
                        deviceMapping.ACInputTimeCh2 = value;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        public ACHighPassCalibrationResults([NotNull]ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }
    }
}
