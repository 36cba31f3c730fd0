using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseMidLayer.SamplesProcessors;

/// <summary>
/// Works out the RMS voltages of both channels from the channel values with the calibration that
/// knows their conversion.
/// </summary>
internal class VRmsCalculator : ISamplesProcessor
{
    public IVRmsCalibration Calibration { get; }

    public VRmsCalculator(IVRmsCalibration calibration)
    {
        Calibration = calibration;
    }

    /// <summary>
    /// Runs only when overflow detection is enabled and the task is no calibration measurement; a
    /// null Calibration is skipped. The processor always finishes, so a missing value never stops
    /// the chain.
    /// </summary>
    public (bool?, IProcessingState?) Execute(MeasurementTask task, IProcessingState? previousState)
    {
        try
        {
            if (task.DeviceConfiguration.DisableOverflowDetection == false &&
                task.DeviceConfiguration.CalibrationMeasurement == CalibrationMeasurement.None)
                Calibration?.CalculateVRms(task);
        }
        catch (KeyNotFoundException e)
        {
            // A missing value is logged only when the task's sequence number equals the suite's;
            // otherwise it passes silently.
            if (task.SequenceNumber == task.MeasurementSuite?.SequenceNumber)
                Log.Write(() =>
                        $"{Exceptions.PreCalculatedCalibrationValueMissing} @ {task.Frequency} Hz",
                    nameof(Calibration), LogLevel.Error, this, e);
        }

        return (true, previousState);
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }
}
