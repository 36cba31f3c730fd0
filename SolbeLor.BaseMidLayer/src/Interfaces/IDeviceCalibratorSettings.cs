using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseEngine.Engine.Interfaces;

namespace SolbeLor.BaseMidLayer.Interfaces;
/// <summary>
/// Settings the device calibrator works from, bound to one MeasurementTaskHandler that owns them.
/// </summary>
internal interface IDeviceCalibratorSettings
{
    /// <summary>
    /// Something like a backpointer, because the engine instance is the responsible owner and not the settings object.
    /// </summary>
    MeasurementTaskHandler MeasurementTaskHandler { get; }
    double? SwitchoverFrequency { get; set; }
    int HardwareRevision { get; }
    /// <summary>
    /// Hook that sees each command definition and may change it before it goes out.
    /// </summary>
    Action<ICommandDefinition> SettingsOverruling { get; set; }
    bool SkipDeviceCalibration { get; set; }
    int? DetectorTime { get; set; }

    /// <summary>
    /// For every value you need for create calculations you can add a action to this
    /// Also useful if you try to calculate something from A to B and this A -> B conversion doesn't exists in the config classes.
    /// </summary>
    Action<IDeviceCalibratorSettings>? PreCreateFrequencyConfigurationAction { get; set; }

    /// <summary>
    /// Runs PreCreateFrequencyConfigurationAction first when one is set, so derived values exist
    /// before the configuration is built.
    /// </summary>
    FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration configuration);
    DeviceCalibrationBase GetDeviceCalibration(IEngine engine);
    InternalCalibrationBase GetInternalCalibration();
    /// <summary>
    /// Restores the defaults; values set through the setters here do not survive this call.
    /// </summary>
    void ResetToDefault();
}
