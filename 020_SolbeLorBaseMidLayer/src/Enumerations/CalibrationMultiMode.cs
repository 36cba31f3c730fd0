namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Calibration MultiMode
    /// </summary>
    public enum CalibrationMultiMode
    {
        /// <summary>
        /// Auto
        /// </summary>
        Auto = 0,

        /// <summary>
        /// Impedance
        /// </summary>
        Impedance = 1,

        /// <summary>
        /// Gain
        /// </summary>
        Gain = 2
    }
}
