using System;
using System.Numerics;
using SolbeLor.BaseCalibrator.Interfaces;

namespace SolbeLor.BaseCalibrator.ReferenceStandards;

/// <summary>
/// Implementation of the Rosenberger reference standard
/// </summary>
internal class Rosenberger : IReferenceStandard
{
    /// <summary>
    /// Impedance of the VNA (50 Ohm)
    /// </summary>
    private const double Z0 = 50.0;

    /// <inheritdoc/>
    public double Impedance { get; set; } = 50.0;

    /// <summary>
    /// Delay of the standard
    /// </summary>
    public double Delay { get; set; }

    /// <inheritdoc/>
    public (Complex S21Ref, Complex S11Ref, Complex SLoad11Ref) CalculateReferenceValues(double frequency)
    {
        // Applies the standard's delay as a phase shift, -2πfτ; at zero delay the open is exactly
        // +1.
        var phase = -2 * Math.PI * frequency * this.Delay;

        var s21Ideal = Complex.One;
        var s11Open = new Complex(1, 0) * new Complex(Math.Cos(phase), Math.Sin(phase));
        // Reflection of a resistive load against 50 Ω; at the default 50 Ω it is 0, and at 75 Ω it
        // is 25/125 = 0.2.
        var sLoad11Jig = new Complex((this.Impedance - Z0) / (this.Impedance + Z0), 0);

        return (s21Ideal, s11Open, sLoad11Jig);
    }
}
