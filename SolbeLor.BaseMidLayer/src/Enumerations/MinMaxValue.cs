namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Min / Max limit value
    /// </summary>
    public enum MinMaxValue
    {
        /// <summary>
        /// Minimal span which can be entered
        /// </summary>
        FrequencySpanMin,

        /// <summary>
        /// Maximal frequency which can be entered
        /// </summary>
        FrequencyMax,

        /// <summary>
        /// Minimal frequency which can be entered
        /// </summary>
        FrequencyMin,

        /// <summary>
        /// Maximal Output Level which can be entered
        /// </summary>
        OutputLevelMax,

        /// <summary>
        /// Minimal Output Level which can be entered
        /// </summary>
        OutputLevelMin,

        // Other names of the same limits, as the device calibrations store them.
        MinSpan = FrequencySpanMin,
        FMax = FrequencyMax,
        MaxFrequency = FrequencyMax,
        FMin = FrequencyMin,
        MinFrequency = FrequencyMin,
        MaxSpan = FrequencyMin,
        Span = FrequencyMin,
        MaxSourceLevel = OutputLevelMax,
        SrcMaxVpp = OutputLevelMax,
        Pmax = OutputLevelMax,
        PowerMax = OutputLevelMax,
        PhaseU1U2Max = OutputLevelMax,
        MinPower = OutputLevelMin,
        Pmin = OutputLevelMin,
        PowerMin = OutputLevelMin,
        PhaseU1U2Min = OutputLevelMin,
        MinFrequencySpan = FrequencySpanMin,
        MaxOutputLevel = OutputLevelMax,
        MinOutputLevel = OutputLevelMin
    }
}
