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
        FrequencyResponseChannel2Internal,

        // Other names of the same correction tables, as each device calibration and the internal
        // calibration store them. Each carries the attributes of the table it names, because the
        // attributes are looked up by name.
        // ToString gives each value's first name; a name added here can take its place: check every value.
        [InternalCalibration]
        [GainPhaseCalibration] Gain = GainPhase,
        [InternalCalibration]
        [GainPhaseCalibration] Bode100Ch2Gain = GainPhase,
        [InternalCalibration]
        [GainPhaseCalibration] GainCH2 = GainPhase,
        [InternalCalibration]
        [GainPhaseCalibration] ExternalChannelCh1 = GainPhase,
        [InternalCalibration]
        [GainPhaseCalibration] Source = GainPhase,
        [InternalCalibration]
        [GainPhaseCalibration] Thru = GainPhase,
        [GainPhaseCalibration] GainCH1 = GainPhaseInternalReference,
        [GainPhaseCalibration] InputAttenuatorCh1 = Channel1InputAttenuator,
        [InternalCalibration]
        Load50 = Load,
        SourceLevel = RelativePowerOutput,
        UrefFixCh2 = FrequencyResponseChannel2External,
        UrefLoCh1 = FrequencyResponseChannel1Internal,
        UrefLoCh2 = FrequencyResponseChannel2Internal
    }
}
