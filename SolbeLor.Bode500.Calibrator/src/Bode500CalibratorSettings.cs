using SolbeLor.BaseCalibrator;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.EmbeddedDevice;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.Bode500.Calibrator;

/// <summary>
/// Settings of the Bode 500 while calibrating: measurements are corrected with the default
/// (nominal) calibration data, not with the calibration stored on the device.
/// </summary>
internal class Bode500CalibratorSettings : CalibratorSettingsBase
{
    public Bode500CalibratorSettings(MeasurementTaskHandler measurementTaskHandler) : base(measurementTaskHandler)
    {
    }

    /// <inheritdoc />
    public override int HardwareRevision => Bode500R1Device.Revision;

    /// <inheritdoc />
    public override DeviceCalibrationBase GetDeviceCalibration(IEngine engine)
    {
        var deviceCalibration = new Bode500CalibratorDeviceCalibration((IEngine<IEmbeddedDevice>)engine);
        DeviceCalibration = deviceCalibration;
        return deviceCalibration;
    }
}
