namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Overload
    /// </summary>
    internal enum Overload
    {
        /// <summary>
        /// Channel 1 ADC
        /// </summary>
        Channel1Adc,

        /// <summary>
        /// Channel 1 analogue multiplier
        /// </summary>
        Channel1AnalogueMultiplier,

        /// <summary>
        /// Channel 2 ADC
        /// </summary>
        Channel2Adc,

        /// <summary>
        /// Channel 2 analogue multiplier
        /// </summary>
        Channel2AnalogueMultiplier,

        // Other names of the same limits, as each device calibration stores them.
        Channel1 = Channel1Adc,
        OverloadCh1Measure = Channel1Adc,
        Channel1LowSense = Channel1AnalogueMultiplier,
        Channel1Detector = Channel1AnalogueMultiplier,
        OverloadCh1Trigger = Channel1AnalogueMultiplier,
        Channel2 = Channel2Adc,
        OverloadCh2Measure = Channel2Adc,
        Channel2LowSense = Channel2AnalogueMultiplier,
        Channel2Detector = Channel2AnalogueMultiplier,
        OverloadCh2Trigger = Channel2AnalogueMultiplier
    }
}
