using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using System.Numerics;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// All information about a measurement of one frequency incl. the measurement results.
/// </summary>
public interface IMeasurementTask : IMeasurementResult
{
    /// <summary>
    /// Calibration settings of the measurement mode this task was run in.
    /// </summary>
    CalibrationConfigurationAttribute? MeasurementModeCalibrationConfiguration { get; }

    /// <summary>
    /// The <see cref="MeasurementTask"/> sequence number for display
    /// </summary>
    new int SequenceNumber { get; }

    /// <summary>
    /// Settable here so a calibration can store its own result before later steps change Result.
    /// </summary>
    new Complex IntermediateResult { get; set; }

    /// <summary>
    /// Applied lists record what touched this result, in the order it was applied.
    /// </summary>
    List<ITaskProcessor> AppliedPreProcessors { get; }

    /// <summary>
    /// If the calibration will change, it could be useful to know how the calibration were before, especially for the move function.
    /// </summary>
    List<ICalibration> AppliedCalibrations { get; }

    List<ITaskProcessor> AppliedPostProcessors { get; }

    /// <summary>
    /// Device values for this point, with the intermediate frequency and sampling rate derived for
    /// it.
    /// </summary>
    FrequencyConfiguration FrequencyConfiguration { get; }

    /// <summary>
    /// Configuration of the settings for this particular measurement point
    /// </summary>
    IReadOnlyDeviceConfiguration DeviceConfiguration { get; }

    /// <summary>
    /// How this result is to be used later.
    /// </summary>
    ResultStates UsageState { get; set; }

    /// <summary>
    /// PrepareRelation takes the previous task; ApplyRelation then links the two as neighbours.
    /// </summary>
    void PrepareRelation(IMeasurementTask lastTask);
    void ApplyRelation();
}
