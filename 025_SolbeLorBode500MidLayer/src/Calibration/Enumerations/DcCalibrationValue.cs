namespace SolbeLor.Bode500.MidLayer.Calibration.Enumerations;

/// <summary>
/// Numbering starts at 1, so the default value 0 names no member.
/// </summary>
public enum DcCalibrationValue
{
    Offset1 = 1,
    Offset2 = 2,
    Offset3 = 3,
    Offset1Base = 4,
    Offset1DdsCoeff = 5
}
