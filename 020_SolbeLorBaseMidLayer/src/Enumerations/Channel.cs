namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Channel 1 or 2 is selectable
    /// </summary>
    public enum Channel
    {
        /// <summary>
        /// Channel 1
        /// </summary>
        CH1 = 1,

        /// <summary>
        /// Channel 2
        /// </summary>
        CH2 = 2
    }
}
