/*
 * Two calibration ranges, full and user; the later members are other names sharing their values.
 */
namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// Calibration mode
    /// </summary>
    public enum CalibrationMode
    {
        FullRange = 0,
        UserRange,
        FullBand = FullRange,
        Full = FullRange,
        User = UserRange
    }
}
