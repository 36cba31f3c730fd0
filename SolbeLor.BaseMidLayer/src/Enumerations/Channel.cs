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
        CH2 = 2,

        // Other names of the same channels, as the device families call them.
        Channel1 = CH1,
        A = CH1,
        Input = CH1,
        One = CH1,
        Channel2 = CH2,
        B = CH2,
        Output = CH2,
        Two = CH2,
        Ch1Rf = CH1,
        Ch2Rf = CH2
    }
}
