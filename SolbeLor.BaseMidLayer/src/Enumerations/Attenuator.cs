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
        Channel2AFAttenuator2
    }
}
