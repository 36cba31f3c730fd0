using SolbeLor.BaseMidLayer.Attributes;

namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Calibration type
    /// </summary>
    public enum CalibrationType
    {
        /// <summary>
        /// Gain / Phase
        /// </summary>
        [InternalCalibration]
        [GainPhaseCalibration] GainPhase,

        /// <summary>
        /// Gain / Phase Internal Reference
        /// </summary>
        [GainPhaseCalibration] GainPhaseInternalReference,

        /// <summary>
        /// Channel 1 input attenuator
        /// </summary>
        [GainPhaseCalibration] Channel1InputAttenuator,

        /// <summary>
        /// Channel 2 input attenuator
        /// </summary>
        [GainPhaseCalibration] Channel2InputAttenuator,

        /// <summary>
        /// Channel 1 linear path
        /// </summary>
        [GainPhaseCalibration] Channel1LinearPath,

        /// <summary>
        /// Channel 2 linear path
        /// </summary>
        [GainPhaseCalibration] Channel2LinearPath,

        /// <summary>
        /// Open
        /// </summary>
        [InternalCalibration]
        Open,

        /// <summary>
        /// Short
        /// </summary>
        [InternalCalibration]
        Short,

        /// <summary>
        /// Load
        /// </summary>
        [InternalCalibration]
        Load,

        /// <summary>
        /// RF Gain CH1
        /// </summary>
        RFGainChannel1,

        /// <summary>
        /// RF Gain CH2
        /// </summary>
        RFGainChannel2,

        /// <summary>
        /// Reflection Ratio alpha
        /// </summary>
        ReflectionRatioAlpha,

        /// <summary>
        /// Reflection factor of Zr
        /// </summary>
        ReflectionFactorOfZR,

        /// <summary>
        /// Reflection factor of Zf
        /// </summary>
        ReflectionFactorOfZF,

        /// <summary>
        /// Relative Power Output
        /// </summary>
        RelativePowerOutput,

        /// <summary>
        /// Frequency Response Channel 1 External
        /// </summary>
        FrequencyResponseChannel1External,

        /// <summary>
        /// Frequency Response Channel 2 External
        /// </summary>
        FrequencyResponseChannel2External,

        /// <summary>
        /// Frequency Response Channel 1 Internal
        /// </summary>
        FrequencyResponseChannel1Internal,

        /// <summary>
        /// Frequency Response Channel 2 Internal
        /// </summary>
        FrequencyResponseChannel2Internal
    }
}
