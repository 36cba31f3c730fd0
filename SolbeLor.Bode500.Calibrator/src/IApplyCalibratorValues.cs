using SolbeLor.Bode500.MidLayer.Calibration;

namespace SolbeLor.Bode500.Calibrator;

/// <summary>
/// Keeps calibration values in step with the calibration data of a Bode 500, which the device
/// keeps as an XML document instead of a flash image.
/// </summary>
internal interface IApplyCalibratorValues
{
    /// <summary> Writes the values into <paramref name="deviceData"/> </summary>
    void SynchronizeToDeviceData(Bode500CalibrationData deviceData);

    /// <summary> Takes the values from <paramref name="deviceData"/> </summary>
    void SynchronizeFromDeviceData(Bode500CalibrationData deviceData);
}
