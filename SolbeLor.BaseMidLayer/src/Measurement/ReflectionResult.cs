/*
 * Computes a reflection coefficient from the owning result's impedance and Z0, and derives VSWR
 * and Smith values from it, all lazily. Reset rebuilds every lazy value so the next read
 * recalculates.
 */
using System;
using System.Numerics;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Result for refection, includes VSWR and smith
/// </summary>
public class ReflectionResult : ResultBase
{
    #region Fields

    private Lazy<double> vswr;
    private Lazy<Complex> smith;
    private Lazy<Complex> value;

    #endregion

    #region Constructors/Destructors

    public ReflectionResult(IMeasurementResult result)
    {
        Result = result;
        Reset();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Get the calculated VSWR
    /// </summary>
    public double VSWR => vswr.Value;

    /// <summary>
    /// Get the calculated Smith
    /// </summary>
    public Complex Smith => smith.Value;

    /// <summary>
    /// Get the Z0 used 
    /// </summary>
    public double Z0 { get; protected internal set; }

    protected override Lazy<Complex> LazyValue => value;

    #endregion

    #region Methods

    /// <summary>
    /// Resets the values and lazy recalculations.
    /// </summary>
    public override void Reset()
    {
        Z0 = 0;


        // Z0 is copied from Result only when Value is first read, so Z0 reads 0 until then.
        // Example: impedance 100 with Z0 50 gives (100-50)/(100+50) = 0.333.
        value = new Lazy<Complex>(() =>
        {
            Z0 = Result.Z0;
            return (Result.Impedance.Value - Z0) / (Result.Impedance.Value + Z0);
        });

        smith = new Lazy<Complex>(() =>
        {
            // Value is evaluated before the argument Z0, so Z0 is already set when it is passed.
            return Value.ToSmith(Z0);
        });

        magnitudeDB = new Lazy<double>(() =>
        {
            return Magnitude.ToDB();
        });

        phaseDegree = new Lazy<double>(() =>
        {
            return PhaseRadian.ToDegree();
        });

        // Forced because, on the first call from the constructor, tg and unwrappedPhase are still
        // null and the unforced check would dereference them.
        ResetNeighborDependentValues(true);

        // Magnitude 0.333 gives 1.333/0.667 = 2; magnitude 1 divides by zero, which yields
        // infinity in double arithmetic.
        vswr = new Lazy<double>(() => (1 + Magnitude) / (1 - Magnitude));
    }

    internal bool ResetNeighborDependentValues(bool force = false)
    {
        // Unforced calls rebuild the neighbour-based values only if one was already computed, and
        // return true when they were replaced.
        if (!force && !tg.IsValueCreated && !unwrappedPhase.IsValueCreated)
            return false;

        tg = new Lazy<double?>(() => CalculateTg(t => t.Reflection));
        qTg = new Lazy<double?>(CalculateQTg);
        unwrappedPhase = new Lazy<double>(() => CalculateUnwrappedPhase(t => t.Reflection));

        return true;
    }

    #endregion
}
