namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Bode attenuator
    /// </summary>
    internal enum Attenuator
    {
        /// <summary>
        /// JPATT1 on channel 1
        /// </summary>
        Channel1RFAttenuator1,

        /// <summary>
        /// JPATT2 on channel 1
        /// </summary>
        Channel1RFAttenuator2,

        /// <summary>
        /// JPATT3 on channel 1
        /// </summary>
        Channel1AFAttenuator1,

        /// <summary>
        /// JPATT4 on channel 1
        /// </summary>
        Channel1AFAttenuator2,

        /// <summary>
        /// JPATT1 on channel 2
        /// </summary>
        Channel2RFAttenuator1,

        /// <summary>
        /// JPATT2 on channel 2
        /// </summary>
        Channel2RFAttenuator2,

        /// <summary>
        /// JPATT3 on channel 2
        /// </summary>
        Channel2AFAttenuator1,

        /// <summary>
        /// JPATT4 on channel 2
        /// </summary>
        Channel2AFAttenuator2,

        // Other names of the same attenuators, as each device calibration reads them.
        Ch1InAtt10DB1 = Channel1RFAttenuator1,
        RFCh10dB1 = Channel1RFAttenuator1,
        CH1RF = Channel1RFAttenuator1,
        Ch1InAtt10DB2 = Channel1RFAttenuator2,
        RFCh10dB2 = Channel1RFAttenuator2,
        CH1RFOpenOffset = Channel1RFAttenuator2,
        Ch1AtAtt10DB1 = Channel1AFAttenuator1,
        AFCh110dB = Channel1AFAttenuator1,
        CH1AF = Channel1AFAttenuator1,
        Ch1AtAtt10DB2 = Channel1AFAttenuator2,
        AFCh120dB = Channel1AFAttenuator2,
        CH1AFOpenOffset = Channel1AFAttenuator2,
        Ch2InAtt10DB1 = Channel2RFAttenuator1,
        RFCh20dB1 = Channel2RFAttenuator1,
        CH2RF = Channel2RFAttenuator1,
        Ch2InAtt10DB2 = Channel2RFAttenuator2,
        RFCh20dB2 = Channel2RFAttenuator2,
        CH2RFOpenOffset = Channel2RFAttenuator2,
        Ch2AtAtt10DB1 = Channel2AFAttenuator1,
        AFCh210dB = Channel2AFAttenuator1,
        CH2AF = Channel2AFAttenuator1,
        Ch2AtAtt10DB2 = Channel2AFAttenuator2,
        AFCh220dB = Channel2AFAttenuator2,
        CH2AFOpenOffset = Channel2AFAttenuator2
    }
}
