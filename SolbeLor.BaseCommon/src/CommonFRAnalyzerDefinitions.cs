using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.BaseCommon;

internal static class CommonFRAnalyzerDefinitions
{
    public static readonly int CalibrationBufferSize = 0x400; //1024 Bytes to build new calibration array
    /// <summary>
    /// 32767 by integer division, the same value as MaxCommandIndex.
    /// </summary>
    public static readonly ushort MaxCommandTime = ushort.MaxValue/2;   //see: FPC!65535

    /// <summary>
    /// The AF range ends where the RF range begins, both at 30 kHz, as does
    /// DefaultSwitchoverFrequency.
    /// </summary>
    public static readonly double MaxAFFrequency = 30.kHz();
    public static readonly double MinRFFrequency = 30.kHz();
    /// <summary>
    /// 3 kHz in millihertz, the unit of ReceiverBandwidth it is cast to.
    /// </summary>
    public static readonly double MaxSwitchoverRangeBandwidth = 3_000_000;
}
