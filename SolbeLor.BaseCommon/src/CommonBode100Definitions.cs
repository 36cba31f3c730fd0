using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.BaseCommon;

internal static class CommonBode100R1Definitions
{
    public static readonly ushort MinCommandTimeR1 = CommonDefinitions.MinCommandTime;

    public static readonly uint MaxCommandTime = ushort.MaxValue / 2;

    // Frequency range and lowest output level of the revision 1 (its flash holds no limits).
    public static readonly double MinFrequency = 1;
    public static readonly double MaxFrequency = 50.MHz();
    public static readonly double OutputLevelMin = -27; // dBm

    /// <summary>
    /// The AF range (one local oscillator) reaches up to the highest switchover frequency; the RF
    /// range (two local oscillators) starts at the default switchover frequency.
    /// </summary>
    public static readonly double MaxAFFrequency = 100.kHz();
    public static readonly double MinRFFrequency = CommonDefinitions.DefaultSwitchoverFrequency;

    /// <summary>
    /// The widest receiver bandwidth (in millihertz, the unit of ReceiverBandwidth) that the
    /// switchover range is measured with: 3 kHz.
    /// </summary>
    public static readonly double MaxSwitchoverRangeBandwidth = 3_000_000;

    // Switchover and intermediate frequency by receiver bandwidth: up to 300 Hz, up to 1 kHz, up to
    // 3 kHz. The intermediate frequency stays at least ten times the bandwidth, the switchover three
    // times the intermediate frequency.
    public static readonly double SwitchOverFrequencyLow = CommonDefinitions.DefaultSwitchoverFrequency;
    public static readonly double IntermediateFrequencyLow = CommonDefinitions.DefaultIntermediateFrequency;
    public static readonly double SwitchOverFrequencyMedium = 60.kHz();
    public static readonly double IntermediateFrequencyMedium = 20.kHz();
    public static readonly double SwitchOverFrequencyHigh = 100.kHz();
    public static readonly double IntermediateFrequencyHigh = 33.kHz();
}

internal static class CommonBode100R2Definitions
{
    /// <summary>
    /// Flash bytes holding the calibration, as on the FRAnalyzer (same FTDI engine).
    /// </summary>
    public static readonly int CalibrationBufferSize = 0x400;

    public static readonly uint MaxCommandTime = ushort.MaxValue / 2;

    /// <summary>
    /// The AF range ends where the RF range begins, at the default switchover frequency.
    /// </summary>
    public static readonly double MaxAFFrequency = CommonDefinitions.DefaultSwitchoverFrequency;
    public static readonly double MinRFFrequency = CommonDefinitions.DefaultSwitchoverFrequency;

    /// <summary>
    /// 3 kHz in millihertz, the unit of ReceiverBandwidth.
    /// </summary>
    public static readonly double MaxSwitchoverRangeBandwidth = 3_000_000;
}
