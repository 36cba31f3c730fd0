using System;
using System.Numerics;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Result for impedance, includes the series equivalent circuit (Rs, Ls, Cs), Q and tan δ
/// </summary>
public class ImpedanceResult : ResultBase
{
    #region Fields

    private Lazy<Complex> value;

    #endregion

    #region Constructors/Destructors

    public ImpedanceResult(IMeasurementResult result)
    {
        Result = result;
        Reset();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Series resistance in Ω
    /// </summary>
    public double Rs => Real;

    /// <summary>
    /// Series inductance in H; negative for a capacitive impedance
    /// </summary>
    public double Ls => Imaginary / AngularFrequency;

    /// <summary>
    /// Series capacitance in F; negative for an inductive impedance
    /// </summary>
    public double Cs => -1 / (AngularFrequency * Imaginary);

    /// <summary>
    /// Quality factor |X| / R
    /// </summary>
    public double Q => Math.Abs(Imaginary) / Real;

    /// <summary>
    /// Dissipation factor R / |X|, the inverse of Q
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
        // Impedance modes turn their result into the impedance in the post-processing.
        value = new Lazy<Complex>(() => Result.Result);

        ResetDerivedValues(t => t.Impedance);
    }

    internal bool ResetNeighborDependentValues(bool force = false) => ResetNeighborDependentValues(t => t.Impedance, force);

    #endregion
}
