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
        Gain = 2,

        // Other names of the same modes, as the SCPI server reads them: no chosen mode, the gain
        // correction (gain/phase, magnitude), the impedance correction (admittance).
        None = Auto,
        GainPhase = Gain,
        MagnitudeVs = Gain,
        Admittance = Impedance
    }
}
