using System;
using System.Numerics;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Result for admittance, includes the parallel equivalent circuit (Rp, Lp, Cp), Q and tan δ
/// </summary>
public class AdmittanceResult : ResultBase
{
    #region Fields

    private Lazy<Complex> value;

    #endregion

    #region Constructors/Destructors

    public AdmittanceResult(IMeasurementResult result)
    {
        Result = result;
        Reset();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Parallel resistance in Ω
    /// </summary>
    public double Rp => 1 / Real;

    /// <summary>
    /// Parallel inductance in H; negative for a capacitive admittance
    /// </summary>
    public double Lp => -1 / (AngularFrequency * Imaginary);

    /// <summary>
    /// Parallel capacitance in F; negative for an inductive admittance
    /// </summary>
    public double Cp => Imaginary / AngularFrequency;

    /// <summary>
    /// Quality factor |B| / G
    /// </summary>
    public double Q => Math.Abs(Imaginary) / Real;

    /// <summary>
    /// Dissipation factor G / |B|, the inverse of Q
    /// </summary>
    public double TanDelta => Real / Math.Abs(Imaginary);

    protected override Lazy<Complex> LazyValue => value;

    private double AngularFrequency => 2 * Math.PI * Result.Frequency;

    #endregion

    #region Methods

    /// <summary>
    /// Resets the values and lazy recalculations.
    /// </summary>
    public override void Reset()
    {
        // The admittance is the inverse of the impedance the owner stands for.
        value = new Lazy<Complex>(() => 1 / Result.Impedance.Value);

        ResetDerivedValues(t => t.Admittance);
    }

    internal bool ResetNeighborDependentValues(bool force = false) => ResetNeighborDependentValues(t => t.Admittance, force);

    #endregion
}
