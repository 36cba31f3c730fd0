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
    Offset1DdsCoeff = 5,
    // Other names of the same values, as the SCPI server reads them; they follow the order in
    // which the calibration data keeps them (base, coefficient, offset 2, offset 3).
    CalibrationValueOffset1 = Offset1,
    CalibrationValueOffset2 = Offset2,
    CalibrationValueOffset3 = Offset3,
    CalibrationValueGainFactor = Offset1Base,
    CalibrationValueGainOffset = Offset1DdsCoeff
}
