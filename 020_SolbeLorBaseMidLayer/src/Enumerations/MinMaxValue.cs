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
        OutputLevelMin
    }
}
