using System;
using System.Numerics;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Result for gain and phase: the ratio channel 2 / channel 1 as it leaves the task pipeline
/// </summary>
public class GainPhaseResult : ResultBase
{
    #region Fields

    /// <summary>
    /// Lazily computed value; Reset replaces it so it is recalculated from the current owner
    /// result.
    /// </summary>
    private Lazy<Complex> value;

    #endregion

    #region Constructors/Destructors

    public GainPhaseResult(IMeasurementResult result)
    {
        Result = result;
        Reset();
    }

    #endregion

    #region Properties

    protected override Lazy<Complex> LazyValue => value;

    #endregion

    #region Methods

    /// <summary>
    /// Resets the values and lazy recalculations.
    /// </summary>
    public override void Reset()
    {
        value = new Lazy<Complex>(() => Result.Result);

        ResetDerivedValues(t => t.GainPhase);
    }

    internal bool ResetNeighborDependentValues(bool force = false) => ResetNeighborDependentValues(t => t.GainPhase, force);

    #endregion
}
