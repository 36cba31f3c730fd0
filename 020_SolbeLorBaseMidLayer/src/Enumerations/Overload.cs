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
        Channel2AnalogueMultiplier
    }
}
