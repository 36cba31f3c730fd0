using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace SolbeLor.Bode100.MidLayer
{
    /// <summary>
    /// Provides all the information for the correct setup of the Bode100R1Engine to execute a specific
    /// measurement frequency.
    /// </summary>
    internal class Bode100R1FrequencyConfiguration : FrequencyConfiguration
    {
        /// <inheritdoc />
        public override double IntermediateFrequency { get; protected set; }

        /// <inheritdoc />
        public override double SwitchoverFrequency { get; protected set; }

        /// <summary>
        /// Gets the hardware settling time.
        /// </summary>
        internal override int HardwareSettlingTime { get; set; } = 21;

        /// <summary>
        /// Gets the detector time.
        /// </summary>
        internal override int DetectorTime { get; set; } = 17;

        /// <summary>
        /// Gets the detector measurement interval.
        /// </summary>
        internal override int DetectorMeasurementInterval { get; set; } = 1050;

        /// <summary>
        /// Initializes a new instance of the <see cref="Bode100R1FrequencyConfiguration"/> class.
        /// </summary>
        /// <param name="setup">The device setup.</param>
        /// <param name="filters">The filter queue.</param>
        /// <param name="fSAdc">The AD converter sampling frequency.</param>
        public Bode100R1FrequencyConfiguration(
            IReadOnlyDeviceConfiguration setup,
            IEnumerable<ISamplesProcessor> filters,
            double fSAdc)
            : base(setup, filters, fSAdc)
        {
            // Runs here as well as in CalculateValues so the intermediate and switchover
            // frequencies and the algorithm are set as soon as the object exists.
            CalculateAlgorithmAndIntermediateFrequency();
        }

        /// <inheritdoc />
        [ExcludeFromCodeCoverage]
        protected override void CalculateValues(IEnumerable<ISamplesProcessor> filters)
        {
            // Algorithm and intermediate frequency must be set before the base calculation runs,
            // since it may depend on them.
            CalculateAlgorithmAndIntermediateFrequency();
            base.CalculateValues(filters);
        }

        /// <summary>
        /// Calculates <see cref="FrequencyConfiguration.Algorithm"/>,
        /// <see cref="IntermediateFrequency"/> and <see cref="SwitchoverFrequency"/>.
        /// </summary>
        private void CalculateAlgorithmAndIntermediateFrequency()
        {
            // The switchover calibration always takes the highest switchover frequency, whatever
            // the bandwidth, so the calibration covers the whole one-LO range.
            if (CalibrationMeasurement == CalibrationMeasurement.Switchover)
                SetMaxIntermediateFrequency();
            else
                switch (Bandwidth)
                {
                    // The cases depend on enum order: each "<=" catches every bandwidth up to its
                    // limit that an earlier case did not take, so the cases must stay in ascending
                    // order.
                    case <= ReceiverBandwidth.UpTo300kHz:
                        SetLowIntermediateFrequency();
                        break;
                    case <= ReceiverBandwidth.UpTo1MHz:
                        SetMediumIntermediateFrequency();
                        break;
                    case <= ReceiverBandwidth.UpTo3MHz:
                        SetHighIntermediateFrequency();
                        break;
                    // Bandwidths above UpTo3MHz are not supported by this configuration and throw.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(Bandwidth));
                }

            // Frequencies strictly above the switchover use two local oscillators; a frequency
            // exactly at the switchover still uses one.
            Algorithm = Frequency > this.SwitchoverFrequency
                ? MeasurementAlgorithm.TwoLO
                : MeasurementAlgorithm.OneLO;
        }

        /// <summary>
        /// Sets the values of <see cref="FrequencyConfiguration.IntermediateFrequency"/> and
        /// <see cref="FrequencyConfiguration.SwitchoverFrequency"/> for lower frequency bands.
        /// </summary>
        private void SetLowIntermediateFrequency()
        {
            SwitchoverFrequency = CommonBode100R1Definitions.SwitchOverFrequencyLow;
            IntermediateFrequency = CommonBode100R1Definitions.IntermediateFrequencyLow;
        }

        /// <summary>
        /// Sets the values of <see cref="FrequencyConfiguration.IntermediateFrequency"/> and
        /// <see cref="FrequencyConfiguration.SwitchoverFrequency"/> for medium frequencies.
        /// </summary>
        private void SetMediumIntermediateFrequency()
        {
            SwitchoverFrequency = CommonBode100R1Definitions.SwitchOverFrequencyMedium;
            IntermediateFrequency = CommonBode100R1Definitions.IntermediateFrequencyMedium;
        }

        /// <summary>
        /// Sets the values of <see cref="FrequencyConfiguration.IntermediateFrequency"/> and
        /// <see cref="FrequencyConfiguration.SwitchoverFrequency"/> for highest frequencies.
        /// </summary>
        private void SetHighIntermediateFrequency()
        {
            SwitchoverFrequency = CommonBode100R1Definitions.SwitchOverFrequencyHigh;
            IntermediateFrequency = CommonBode100R1Definitions.IntermediateFrequencyHigh;
        }

        /// <summary>
        /// Sets the values of <see cref="FrequencyConfiguration.IntermediateFrequency"/> and
        /// <see cref="FrequencyConfiguration.SwitchoverFrequency"/> for highest switchover frequencies.
        /// Used for the internal instrument switchover calibration.
        /// </summary>
        private void SetMaxIntermediateFrequency()
        {
            // The switchover is raised to the top of the AF range while the high intermediate
            // frequency is kept.
            SwitchoverFrequency = CommonBode100R1Definitions.MaxAFFrequency;
            IntermediateFrequency = CommonBode100R1Definitions.IntermediateFrequencyHigh;
        }
    }
}
