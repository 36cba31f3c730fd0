/*
 * Calibrator frequency configuration that starts from the shared default intermediate and
 * switchover frequencies, fixes its own settling, detector and interval values, and lets both
 * override paths replace the two frequencies after creation.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using System.Collections.Generic;

namespace SolbeLor.BaseCalibrator
{
    internal sealed class CalibratorFrequencyConfiguration : FrequencyConfiguration
    {
        public CalibratorFrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor> filters, double fSAdc)
            : base(setup, filters, fSAdc) { }

        public override double IntermediateFrequency { get; protected set; } = CommonDefinitions.DefaultIntermediateFrequency;
        public override double SwitchoverFrequency { get; protected set; } = CommonDefinitions.DefaultSwitchoverFrequency;

        internal override int HardwareSettlingTime { get; set; } = 95;

        internal override int DetectorTime { get; set; } =  10;

        internal override int DetectorMeasurementInterval { get; set; } = 1050;

        internal void SetSwitchoverFrequency(double switchoverFrequency)
        {
            SwitchoverFrequency = switchoverFrequency;
            // A new switchover also re-picks the algorithm against the current Frequency. With a
            // switchover of 1000, a Frequency of 1500 selects the PLL correlation algorithm, while
            // 1000 or below selects the Bode500 multi-harmonic one.
            Algorithm = Frequency > SwitchoverFrequency ? MeasurementAlgorithm.PllBasedCorrelationAlgorithm : MeasurementAlgorithm.Bode500MultiHarmonicAlgorithm;
        }

        /// <summary>
        /// Unlike the switchover setter, this leaves Algorithm unchanged.
        /// </summary>
        internal void SetIntermediateFrequency(double intermediateFrequency) => IntermediateFrequency = intermediateFrequency;
    }
}
