using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.Bode500.MidLayer
{
    /// <summary>
    /// Frequency settings for the Bode 500 receivers. The switchover frequency is set only through
    /// the constructor's callback.
    /// </summary>
    internal class Bode500FrequencyConfiguration : FrequencyConfiguration
    {
        #region Public Properties

        /// <summary>
        /// The Intermediate Frequency of the receivers.
        /// </summary>
        public override double IntermediateFrequency { get; protected set; } = CommonBode500Definitions.IntermediateFrequency;

        /// <summary>
        /// Receivers will switch to high frequency detection at this frequency.
        /// </summary>
        public override double SwitchoverFrequency { get; protected set; }

        /// <summary>
        /// Device does not require further measurements for detectors to stabilize at too low frequencies.
        /// </summary>
        public override bool RequiresDetectorMeasurementTask => false;

        #endregion

        #region Internal Properties

        internal override int HardwareSettlingTime { get; set; }

        internal override int DetectorTime { get; set; }

        internal override int DetectorMeasurementInterval { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// The lambda runs inside the base constructor, so SwitchoverFrequency is set before the
        /// base initialisation reads it and not after.
        /// </summary>
        internal Bode500FrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor> filters, double fSAdc, double switchoverFrequency)
            : base(setup, filters, fSAdc, i => { ((Bode500FrequencyConfiguration)i).SwitchoverFrequency = switchoverFrequency; }) { }

        #endregion
    }
}
