using System.Numerics;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// Result of a measurement.
/// </summary>
public interface IMeasurementResult
{
    /// <summary>
    /// measurement frequency of actual result
    /// </summary>
    double Frequency { get; }

    /// <summary>
    /// Reference impedance that MeasuredResult is normalised to.
    /// </summary>
    double Z0 { get; }

    MeasurementInputLevel InputLevel { get; }

    /// <summary>
    /// Get the measurand channel 2 result divided with the measurand channel 1 result, complex normalized to Z0.
    /// This is a result directly from the result calculation without any corrections, calibrations or other processing.
    /// </summary>
    /// <remarks>Can be just the input from channel 1</remarks>
    Complex MeasuredResult { get; }

    /// <summary>
    /// 'Forgotten' result of the calibration.
    /// If the calibration will manipulate the result, the pure calibration result gets stored here.
    /// </summary>
    Complex IntermediateResult { get; }

    /// <summary>
    /// The result.
    /// Can be calibrated and changed by calibration parameters or post processors like the DC, IMR...
    /// </summary>
    Complex Result { get; set; }

    /// <summary>
    /// Chooses which of the derived result views below apply to this point.
    /// </summary>
    bool IsImpedanceMeasurement { get; }

    GainPhaseResult GainPhase { get; }
    ImpedanceResult Impedance { get; }
    AdmittanceResult Admittance { get; }
    ReflectionResult Reflection { get; }

    /// <summary>
    /// The <see cref="Guid"/> to the owner of this result.
    /// Needed to renew interpolation if HeatRun interpolation is active.
    /// </summary>
    Guid MeasurementSuiteId { get; }
    /// <summary>
    /// The owner of this result.
    /// Needed to renew interpolation if HeatRun interpolation is active.
    /// </summary>
    IMeasurementSuite MeasurementSuite { get; }

    /// <summary>
    /// Each point has its own Ready state.
    /// Iteration is ready if all points are ready.
    /// </summary>
    MeasurementTaskState State { get; set; }

    /// <summary>
    /// Neighbours in the sweep; null at the first and last point, they feed values such as group
    /// delay.
    /// </summary>
    IMeasurementResult? PreviousResult { get; }
    IMeasurementResult? NextResult { get; }

    /// <summary>
    /// Clears values built from neighbours; isForced clears them even when they would otherwise be
    /// kept.
    /// </summary>
    void ResetNeighborDependentValues(bool isForced = false);

    /// <summary>
    /// Returns the view that matches the given measurement type.
    /// </summary>
    IResult GetTypeResult(MeasurementType measurementType);
}
