namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Calibration measurement
    /// </summary>
    public enum CalibrationMeasurement
    {
        /// <summary>
        /// None
        /// </summary>
        None,

        /// <summary>
        /// Radio frequency range
        /// </summary>
        RadioFrequencyRange,

        /// <summary>
        /// Audio frequency range
        /// </summary>
        AudioFrequencyRange,

        /// <summary>
        /// Switchover between the ranges
        /// </summary>
        Switchover,

        // Other names of the same ranges.
        RF = RadioFrequencyRange,
        AF = AudioFrequencyRange
    }
}
