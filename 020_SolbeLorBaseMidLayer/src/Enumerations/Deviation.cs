namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Deviation
    /// </summary>
    internal enum Deviation
    {
        /// <summary>
        /// 10 MHz
        /// </summary>
        Clock,

        /// <summary>
        /// 50 MHz
        /// </summary>
        ClockAdc,

        /// <summary>
        /// 5 dB attenuator
        /// </summary>
        SourceAttenuator5dB,

        /// <summary>
        /// 10 dB attenuator
        /// </summary>
        SourceAttenuator10dB,

        /// <summary>
        /// 20 dB attenuator
        /// </summary>
        SourceAttenuator20dB,

        /// <summary>
        /// Reference voltage
        /// </summary>
        ReferenceVoltage,

        /// <summary>
        /// Reference voltage DDS 1
        /// </summary>
        ReferenceVoltageDds1,

        /// <summary>
        /// DDS power output
        /// </summary>
        DdsPowerOutput,

        /// <summary>
        /// AC input time channel 1
        /// </summary>
        ACInputTimeChannel1,

        /// <summary>
        /// AC input time channel 2
        /// </summary>
        ACInputTimeChannel2,

        /// <summary>
        /// AF gain low channel 1
        /// </summary>
        AFGainLowChannel1,

        /// <summary>
        /// AF gain high channel 1
        /// </summary>
        AFGainHighChannel1,

        /// <summary>
        /// AF gain low channel 2
        /// </summary>
        AFGainLowChannel2,

        /// <summary>
        /// AF gain high channel 2
        /// </summary>
        AFGainHighChannel2
    }
}
