/*
 * Runs the VRms calibration step on a task when overflow detection is enabled and precise
 * calibration measurement is selected; with no calibration set it does nothing. A missing
 * precalculated calibration value is logged only when the task's sequence number matches its
 * suite's. The step reports success either way.
 */
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseMidLayer.Filter;

internal class VRmsCalculator : ISamplesFilter
{
    public IVRmsCalibration Calibration { get; }

    public VRmsCalculator(IVRmsCalibration calibration)
    {
        Calibration = calibration;
    }

    public bool Execute(MeasurementTask task)
    {
        try
        {
            if (task.DeviceConfiguration.DisableOverflowDetection == false &&
                task.DeviceConfiguration.CalibrationMeasurement == CalibrationMeasurementAlgorithm.Precise)
                Calibration?.CalculateVRms(task);
        }
        catch (KeyNotFoundException e)
        {
            if (task.SequenceNumber == task.MeasurementSuite?.SequenceNumber)
                Log.Write(() =>
                        $"{Exceptions.PreCalculatedCalibrationValueMissing} @ {task.Frequency} Hz",
                    nameof(Calibration), LogLevel.Error, this, e);
        }

        return true;
    }

    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }
}
