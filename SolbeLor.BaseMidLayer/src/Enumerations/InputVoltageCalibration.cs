namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Input voltage calibration
    /// </summary>
    internal enum InputVoltageCalibration
    {
        /// <summary>
        /// Gain 1 V channel 1
        /// </summary>
        Gain1VChannel1,

        /// <summary>
        /// Gain 1 V channel 2
        /// </summary>
        Gain1VChannel2,

        /// <summary>
        /// Gain 10 V channel 1
        /// </summary>
        Gain10VChannel1,

        /// <summary>
        /// Gain 10 V channel 2
        /// </summary>
        Gain10VChannel2,

        /// <summary>
        /// RF correction channel 1
        /// </summary>
        RFCorrectionChannel1,

        /// <summary>
        /// RF correction channel 2
        /// </summary>
        RFCorrectionChannel2,

        // Other names of the same values, as the internal calibration stores them.
        DC0dB = Gain1VChannel1,
        DC20dB = Gain1VChannel2,
        DC0V = Gain10VChannel1,
        DC20dBCH2 = Gain10VChannel2,
        RfCalCh1 = RFCorrectionChannel1,
        RfCalCh2 = RFCorrectionChannel2
    }
}
