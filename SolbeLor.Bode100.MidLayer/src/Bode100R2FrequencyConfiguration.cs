using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using System.Collections.Generic;

namespace SolbeLor.Bode100.MidLayer
{
    /// <summary>
    /// Provides all the information for the correct setup of the R2 device engine to execute a specific measurement frequency.
    /// </summary>
    internal class Bode100R2FrequencyConfiguration : FrequencyConfiguration
    {
        /// <inheritdoc />
        public override double IntermediateFrequency { get; protected set; } =
            CommonDefinitions.DefaultIntermediateFrequency;

        /// <inheritdoc />
        public override double SwitchoverFrequency { get; protected set; } =
            CommonDefinitions.DefaultSwitchoverFrequency;

        /// <summary>
        /// Gets the hardware settling time.
        /// </summary>
        internal override int HardwareSettlingTime { get; set; } = 55;

        /// <summary>
        /// Gets the detector time.
        /// </summary>
        internal override int DetectorTime { get; set; } = 10;

        /// <summary>
        /// Gets the detector measurement interval.
        /// </summary>
        internal override int DetectorMeasurementInterval { get; set; } = 1050;

        /// <summary>
        /// Initializes a new instance of the <see cref="Bode100R2FrequencyConfiguration"/> class.
        /// </summary>
        /// <param name="setup">The device setup.</param>
        /// <param name="filters">The current filter queue. Used to calculate the measurement time.</param>
        /// <param name="fSAdc">The AD converter sampling frequency.</param>
        public Bode100R2FrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor>? filters, double fSAdc) : base(setup, filters, fSAdc)
        {
        }
    }
}
