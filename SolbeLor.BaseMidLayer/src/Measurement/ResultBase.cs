using System;
using System.Numerics;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseCommon;

namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Abstract result base class which covers the common fields and properties for the other results
/// </summary>
public abstract class ResultBase : IResult
{
    protected Lazy<double> magnitudeDB;
    protected Lazy<double> phaseDegree;
    protected Lazy<double> unwrappedPhase;
    protected Lazy<double?> tg;
    protected Lazy<double?> qTg;

    #region Properties

    /// <summary>
    /// Returns the lazy result value
    /// </summary>
    protected abstract Lazy<Complex> LazyValue { get; }

    /// <summary>
    /// Resets the values and lazy recalculations.
    /// </summary>
    public abstract void Reset();

    /// <summary>
    /// Start frequency for unwrapping the phase
    /// </summary>
    protected double? UnwrappedPhaseStartFrequency => Result.MeasurementSuite.ResultsConfiguration.UnwrapPhaseStartFrequency;

    /// <summary>
    /// Stop frequency for unwrapping the phase 
    /// </summary>
    protected double? UnwrappedPhaseStopFrequency => Result.MeasurementSuite.ResultsConfiguration.UnwrapPhaseStopFrequency;
                            
    #endregion

    #region Constructors/Destructors

    /// <summary>
    /// Only protected constructor as it should only be used by inherited classes.
    /// </summary>
    protected ResultBase()
    {
    }

    #endregion

    #region Properties

    public Complex Value => LazyValue.Value;

    public double Real => Value.Real;

    public double Imaginary => Value.Imaginary;

    public double Magnitude => Value.Magnitude;

    public double MagnitudeDB => magnitudeDB.Value;

    public double PhaseRadian => Value.Phase; //assume radiant

    public double PhaseDegree => phaseDegree.Value;

    public double UnwrappedPhaseRadian => unwrappedPhase.Value;

    public double UnwrappedPhaseDegree => unwrappedPhase.Value.ToDegree();

    public double? Tg => tg.Value;

    public double? QTg => qTg.Value;

    /// <summary>
    /// Result object, which are this results's owner.
    /// </summary>
    internal IMeasurementResult Result { get; set; }

    #endregion

    #region Methods

    #region Q Tg calculation

    /// <summary>
    /// Q from group delay: |π·f·Tg|. Example: f = 1e6 Hz, Tg = 1e-6 s gives about 3.14. Null when
    /// Tg is unavailable.
    /// </summary>
    internal double? CalculateQTg()
    {
        if (!tg.Value.HasValue) return null;

        double piTimesF = Math.PI * Result.Frequency;
        return Math.Abs(piTimesF * tg.Value.Value);
    }

    #endregion

    #region Reset

    /// <summary>
    /// Recreates the magnitude in dB, the phase in degrees and the neighbour-based values from
    /// the (reset) value.
    /// </summary>
    /// <param name="ofTask">The result of this kind of a neighbouring task.</param>
    protected void ResetDerivedValues(Func<IMeasurementResult, ResultBase> ofTask)
    {
        magnitudeDB = new Lazy<double>(() => Magnitude.ToDB());
        phaseDegree = new Lazy<double>(() => PhaseRadian.ToDegree());
        ResetNeighborDependentValues(ofTask, true);
    }

    /// <summary>
    /// Recreates neighbour-based values (group delay, unwrapped phase) only when forced or when
    /// one of them was already computed; returns whether anything was reset. Values not yet read
    /// need no reset, they are computed with the current neighbours.
    /// </summary>
    /// <param name="ofTask">The result of this kind of a neighbouring task.</param>
    protected bool ResetNeighborDependentValues(Func<IMeasurementResult, ResultBase> ofTask, bool force)
    {
        if (!force && !tg.IsValueCreated && !unwrappedPhase.IsValueCreated)
            return false;

        tg = new Lazy<double?>(() => CalculateTg(ofTask));
        qTg = new Lazy<double?>(CalculateQTg);
        unwrappedPhase = new Lazy<double>(() => CalculateUnwrappedPhase(ofTask));

        return true;
    }

    #endregion

    #region Tg calculation

    /// <summary>
    /// Group delay from the phase difference between the lower and upper neighbours over their
    /// frequency span. Null when either side is not finished yet.
    /// </summary>
    protected double? CalculateTg(Func<IMeasurementResult, IResult> getResultFromTask)
    {
        var suite = Result?.MeasurementSuite;
        if (suite == null) return null;
        // Neighbours are only ordered by frequency in a one-directional sweep, so mixed sweeps are
        // rejected.
        if (suite.SweepDirection == SweepDirection.Mixed)
            throw new InvalidOperationException(Exceptions.OnlySupportedInAscendingOrDescendingSweeps);

        var (leftTask, rightTask) = GetNeighborTasks(suite);

        double fTask = Result.Frequency;

        var (leftResult, fLeft, valueLeft) = GetLeftValue(suite, getResultFromTask, leftTask, fTask);
        if (!leftResult) return null;

        var (rightResult, fRight, valueRight) = GetRightValue(suite, getResultFromTask, rightTask, fTask);
        if (!rightResult) return null;

        // Phase of left/right gives the wrapped phase difference in (-π, π]. Example: a 0.1 rad
        // difference across 1 kHz gives about 15.9 µs.
        double tg = (valueLeft / valueRight).Phase / (Math.Tau * (fRight - fLeft));

        return tg;
    }

    /// <summary>
    /// In an ascending sweep the previous result is lower in frequency; in a descending sweep the
    /// next one is.
    /// </summary>
    protected (IMeasurementResult leftTask, IMeasurementResult rightTask) GetNeighborTasks(IMeasurementSuiteBase suite) =>
        suite.SweepDirection == SweepDirection.Ascending ? (Result.PreviousResult, Result.NextResult) : (Result.NextResult, Result.PreviousResult);

    /// <summary>
    /// Uses the lower neighbour only when it really is lower and Done. At the suite's minimum
    /// frequency this point stands in for itself, giving a one-sided difference.
    /// </summary>
    protected (bool success, double frequency, Complex value) GetLeftValue(IMeasurementSuiteBase suite, Func<IMeasurementResult, IResult> getResult,
        IMeasurementResult taskLeft, double fTask) =>
        (taskLeft != null && taskLeft.Frequency < fTask && taskLeft.State == MeasurementTaskState.Done)
            ? (true, taskLeft.Frequency, getResult.Invoke(taskLeft).Value)
            : (suite.MinFrequency.Equals(fTask) ? (true, fTask, Value) : (false, -1, default));

    /// <summary>
    /// Mirror of the left side, falling back to this point at the suite's maximum frequency.
    /// </summary>
    protected (bool success, double frequency, Complex value) GetRightValue(IMeasurementSuiteBase suite, Func<IMeasurementResult, IResult> getResult,
        IMeasurementResult taskRight, double fTask) =>
        (taskRight != null && taskRight.Frequency > fTask && taskRight.State == MeasurementTaskState.Done)
            ? (true, taskRight.Frequency, getResult.Invoke(taskRight).Value)
            : (suite.MaxFrequency.Equals(fTask) ? (true, fTask, Value) : (false, -1, default));

    #endregion

    #region Unwrapped Phase calculation

    /// <summary>
    /// Unwrapped phase is the start neighbour's unwrapped phase plus the wrapped step to this
    /// point. The first point in sweep order, and points outside the configured range, return plain
    /// phase.
    /// </summary>
    protected double CalculateUnwrappedPhase(Func<IMeasurementResult, ResultBase> getResultFromTask)
    {
        CheckAndPrepareUnwrappedPhaseValues();

        var fTask = Result.Frequency;
        var unwrapPhaseDirection = GetUnwrapPhaseDirection();

        var taskStart = unwrapPhaseDirection ? GetLowerFrequencyResult(Result) : GetHigherFrequencyResult(Result);
        var resStart = taskStart == null ? null : getResultFromTask(taskStart);

        //only unwrap the phase if the frequency lies in the defined range.
        if (resStart == null || !RequiresUnwrapping(fTask))
            return Value.Phase;

        //we need to recursively calculate the phase
        double unwrappedPhaseHist = resStart.unwrappedPhase.IsValueCreated
            ? resStart.UnwrappedPhaseRadian
            : CalculateUnwrappedPhaseHistory(getResultFromTask);

        //add phase delta from last start point to current result phase.
        return unwrappedPhaseHist + (Value / resStart.Value).Phase;
    }

    protected void CheckAndPrepareUnwrappedPhaseValues()
    {
        var suite = Result.MeasurementSuite;

        if (suite == null)
            throw new ArgumentException(nameof(Result.MeasurementSuite));

        if (suite.SweepDirection == SweepDirection.Mixed)
            throw new InvalidOperationException(Exceptions.OnlySupportedInAscendingOrDescendingSweeps);
    }

    /// <summary>
    /// Walks back to the first point in sweep order, then forward, computing each unwrapped phase
    /// in turn so each step finds its predecessor already cached.
    /// </summary>
    protected double CalculateUnwrappedPhaseHistory(Func<IMeasurementResult, ResultBase> getResultFromTask)
    {
        double unwrappedPhase;

        //Check upper neighbors if the sweep direction is descending, lower if the direction is ascending.
        var unwrapPhaseDirection = GetUnwrapPhaseDirection();

        var getNeighbor = unwrapPhaseDirection
            ? (Func<IMeasurementResult, IMeasurementResult>) GetLowerFrequencyResult
            : GetHigherFrequencyResult;

        //first get the first result in range (with the lowest frequency for ascending sweep, resp. highest frequency for descending sweeps)
        var startTask = Result;
        // Follows neighbours until none is further in that direction, which is the sweep's first
        // point.
        while (getNeighbor(startTask) != null)
            startTask = getNeighbor(startTask);

        do
        {
            //get current result converted to task
            var resultProvider = getResultFromTask(startTask);

            unwrappedPhase = resultProvider.unwrappedPhase.Value;

            startTask = unwrapPhaseDirection ? GetHigherFrequencyResult(startTask) : GetLowerFrequencyResult(startTask);
        } while (startTask != null && startTask.Frequency.AreNotEqual(Result.Frequency, 1e-9));

        return unwrappedPhase;
    }

    #endregion

    #region Find lower/higher frequency result

    /// <summary>
    /// Checks both links because which of previous/next is lower depends on sweep direction. Null
    /// when neither is lower.
    /// </summary>
    private static IMeasurementResult GetLowerFrequencyResult(IMeasurementResult result)
    {
        if (result?.PreviousResult?.Frequency < result?.Frequency)
            return result.PreviousResult;

        if (result?.NextResult?.Frequency < result?.Frequency)
            return result.NextResult;

        return null;
    }

    private static IMeasurementResult GetHigherFrequencyResult(IMeasurementResult result)
    {
        if (result?.PreviousResult?.Frequency > result?.Frequency)
            return result.PreviousResult;

        if (result?.NextResult?.Frequency > result?.Frequency)
            return result.NextResult;

        return null;
    }

    private bool GetUnwrapPhaseDirection() => Result.MeasurementSuite.SweepDirection == SweepDirection.Ascending;

    /// <summary>
    /// With no limits every frequency unwraps; with both, the closed range between them in either
    /// order.
    /// </summary>
    private bool RequiresUnwrapping(double frequency)
    {
        if (!UnwrappedPhaseStartFrequency.HasValue && !UnwrappedPhaseStopFrequency.HasValue)
            return true;

        if (UnwrappedPhaseStartFrequency.HasValue && UnwrappedPhaseStopFrequency.HasValue)
            return frequency >= Math.Min(UnwrappedPhaseStartFrequency.Value, UnwrappedPhaseStopFrequency.Value)
                   && frequency <= Math.Max(UnwrappedPhaseStartFrequency.Value, UnwrappedPhaseStopFrequency.Value);

        // With only one limit set, its meaning follows the sweep direction: in ascending sweeps a
        // start limit is a lower bound, in descending sweeps an upper bound.
        var unwrapPhaseDirection = GetUnwrapPhaseDirection();

        return unwrapPhaseDirection
            ? UnwrappedPhaseStartFrequency.HasValue
                ? frequency >= UnwrappedPhaseStartFrequency.Value
                : frequency <= UnwrappedPhaseStopFrequency.Value
            : UnwrappedPhaseStartFrequency.HasValue
                ? frequency <= UnwrappedPhaseStartFrequency.Value
                : frequency >= UnwrappedPhaseStopFrequency.Value;
    }

    #endregion

    #endregion
}
