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
        AFGainHighChannel2,

        // Other names of the same deviations, as the flash readers of each device store and read
        // them; the values of one image lie in this order.
        Deviation0 = Clock,
        OutputLevel = Clock,
        FQ = Clock,
        Frequency = Clock,
        Deviation1 = ClockAdc,
        Deviation2 = SourceAttenuator5dB,
        DdsGain = SourceAttenuator5dB,
        D5Db = SourceAttenuator5dB,
        D5dB = SourceAttenuator5dB,
        Deviation3 = SourceAttenuator10dB,
        OutputImpedance1 = SourceAttenuator10dB,
        D10Db = SourceAttenuator10dB,
        D10dB = SourceAttenuator10dB,
        Deviation4 = SourceAttenuator20dB,
        OutputImpedance2 = SourceAttenuator20dB,
        D20Db = SourceAttenuator20dB,
        D20dB = SourceAttenuator20dB,
        Deviation5 = ReferenceVoltage,
        OutputImpedance3 = ReferenceVoltage,
        VRef = ReferenceVoltage,
        Deviation6 = ReferenceVoltageDds1,
        DdsPhase = ReferenceVoltageDds1,
        VRefDDS1 = ReferenceVoltageDds1,
        VRefDds1 = ReferenceVoltageDds1,
        Deviation7 = DdsPowerOutput,
        DdsPhasePerFrequency = DdsPowerOutput,
        PNom = DdsPowerOutput,
        Deviation8 = ACInputTimeChannel1,
        CrosstalkChannel1ToChannel2 = ACInputTimeChannel1,
        ACInputCH1 = ACInputTimeChannel1,
        Deviation9 = ACInputTimeChannel2,
        CrosstalkChannel2ToChannel1 = ACInputTimeChannel2,
        ACInputCH2 = ACInputTimeChannel2,
        AFGainLow1 = AFGainLowChannel1,
        CH1AFGainMax = AFGainLowChannel1,
        AFGainHigh1 = AFGainHighChannel1,
        CH1AFGainMin = AFGainHighChannel1,
        AFGainLow2 = AFGainLowChannel2,
        CH2AFGainMax = AFGainLowChannel2,
        AFGainHigh2 = AFGainHighChannel2,
        CH2AFGainMin = AFGainHighChannel2
    }
}
