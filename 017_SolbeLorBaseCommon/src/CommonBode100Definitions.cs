namespace SolbeLor.BaseCommon;

internal static class CommonBode100R1Definitions
{
    public static readonly ushort MinCommandTimeR1 = CommonDefinitions.MinCommandTime;

    public static readonly uint MaxCommandTime = ushort.MaxValue / 2;
}

internal static class CommonBode100R2Definitions
{
    /// <summary>
    /// Flash bytes holding the calibration, as on the FRAnalyzer (same FTDI engine).
    /// </summary>
    public static readonly int CalibrationBufferSize = 0x400;

    public static readonly uint MaxCommandTime = ushort.MaxValue / 2;
}
