namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    ///     Calibration extrapolated mode
    /// </summary>
    public enum CalibrationExtrapolatedMode
    {
        /// <summary>
        ///     Gain
        /// </summary>
        Gain,

        /// <summary>
        ///     Impedance
        /// </summary>
        Impedance
    }
}
