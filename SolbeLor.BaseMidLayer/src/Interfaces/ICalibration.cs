/*
 * Declares the public calibration contract, which covers identity, mode, enabled state, stored
 * correction values and the ApplyCalibration step on an IMeasurementTask. It also declares an
 * internal extension that adds frequency limits, deviation, overload, offset and attenuator
 * tables, and the list of calibration frequencies.
 */
namespace SolbeLor.BaseMidLayer.Interfaces {
    using System;
    using System.Numerics;
    using System.Collections.Generic;
    using SolbeLor.BaseCommon.Enumerations;
    using SolbeLor.BaseCommon.Interfaces;
    using SolbeLor.BaseMidLayer.Enumerations;
    using System.Collections.Concurrent;

    public interface ICalibration {

        Guid Id { get; }
        CalibrationMode Mode { get; set; }

        Boolean IsEnabled {
            get; set;
        }

        CalibrationMultiMode CalibrationMultiMode { get; set; }

        DateTime DatePerformed { get; }

        /// <summary>
        /// The values sit in three nested levels: CalibrationType, then MeasurementAlgorithm, then
        /// a Double key that maps to a Complex correction value.
        /// </summary>
        Dictionary<CalibrationType, Dictionary<MeasurementAlgorithm, Dictionary<Double, Complex>>> CorrectionValues {
            get;
        }

        bool IsImpedanceAvailable { get; }

        void ApplyCalibration(IMeasurementTask task);

        /// <summary>
        /// Only the outer map, keyed by Guid, is concurrent. The inner Dictionary objects are not
        /// thread-safe, so writes into one entry from several threads need their own lock.
        /// </summary>
        ConcurrentDictionary<Guid, Dictionary<CalibrationType, Dictionary<Double, Complex>>> InterpolatedCalibrationValues { get; }

    }

    internal interface IDeviceCalibration : ICalibration {

        Double fQ { get; }

        Double MaxAFFrequency { get; }
        Double MinRFFrequency { get; }

        ReceiverBandwidth MaxSwitchoverRangeBandwidth { get; }
       

        Dictionary<MinMaxValue, Double> MinMaxValues { get; set; }

        Dictionary<Deviation, Double> DeviationValues { get; }

        Dictionary<Overload, UInt32> OverloadDefinitions { get; }

        Dictionary<Overload, Double> OffsetValues { get; }

        Dictionary<Attenuator, Complex> AttenuatorDeviation { get; }

        List<Double> CalibrationFrequencies { get; }
    }

}
