namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Specifies the low-frequency calibration mode during frequency-response (gain-phase) measurements.
    /// </summary>
    public enum LowFrequencyCalibrationMode
    {
        /// <summary>
        /// Low-frequency calibration is performed only if the measurement frequency range falls below the instrument’s lower calibration limit.
        /// </summary>
        Automatic,

        /// <summary>
        /// Calibration data are extrapolated (interpolated down) to the lower limit frequency instead of performing actual measurements.
        /// </summary>
        Extrapolate,

        /// <summary>
        /// Calibration measurements are performed at low frequencies, even if the measurement range is above the normal calibration threshold.
        /// </summary>
        Always
    }
}
