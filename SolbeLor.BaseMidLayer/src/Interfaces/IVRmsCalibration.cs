using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Interfaces;
/// <summary>
/// Calibration that can work out the measured RMS voltage of a task.
/// </summary>
internal interface IVRmsCalibration
{
    /// <summary>
    /// This method calculate the current <see cref="MeasurementTask.MeasuredVRms"/>
    /// </summary>
    void CalculateVRms(MeasurementTask task);
}
