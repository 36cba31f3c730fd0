using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.SamplesProcessors;

/// <summary>
/// Checks the samples of a task against the overload limits of the device calibration and sets
/// the input level. It ends the processing of detector tasks and of canceled tasks.
/// </summary>
internal sealed class OverloadDetection : ISamplesProcessor
{
    private readonly DeviceCalibrationBase deviceCalibration;

    public OverloadDetection(DeviceCalibrationBase deviceCalibration)
    {
        this.deviceCalibration = deviceCalibration;
    }

    /// <inheritdoc />
    public (bool?, IProcessingState?) Execute(MeasurementTask task, IProcessingState? previousState) =>
        deviceCalibration.PerformOverloadDetection(task);

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }
}
