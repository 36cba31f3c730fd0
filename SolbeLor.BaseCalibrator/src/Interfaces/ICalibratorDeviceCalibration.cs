using System;
using SolbeLor.BaseEngine.Engine.Interfaces;

namespace SolbeLor.BaseCalibrator.Interfaces;

/// <summary>
/// Device calibration used while calibrating: a calibration step can overrule the command
/// definition after the source is set, skip the device calibration, or use the device's own
/// frequency configuration instead of the calibrator's.
/// </summary>
internal interface ICalibratorDeviceCalibration
{
    Action<ICommandDefinition> OutputLevelOverrulingAction { get; set; }

    Action<ICommandDefinition> PreOutputLevelOverrulingAction { get; set; }

    bool SkipDeviceCalibration { get; set; }

    Action PreApplyDeviceCalibrationAction { get; set; }

    bool UseOriginalConfiguration { get; set; }
}
