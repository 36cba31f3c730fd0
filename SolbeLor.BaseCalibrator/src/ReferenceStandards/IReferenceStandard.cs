using System.Numerics;

namespace SolbeLor.BaseCalibrator.ReferenceStandards;

/// <summary>
/// Reference standard of the impedance calibration: its reference values at a frequency.
/// </summary>
internal interface IReferenceStandard
{
    /// <summary> Impedance of the load standard in Ω </summary>
    double Impedance { get; set; }

    /// <summary> Delay of the standard in s </summary>
    double Delay { get; set; }

    (Complex S21Ref, Complex S11Ref, Complex SLoad11Ref) CalculateReferenceValues(double frequency);
}
