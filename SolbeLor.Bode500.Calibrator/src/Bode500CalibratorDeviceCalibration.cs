using System;
using System.Collections.Generic;
using SolbeLor.BaseCalibrator;
using SolbeLor.BaseCalibrator.Helper;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.Bode500.Calibrator;

/// <summary>
/// Default calibration of the Bode 500 that a calibration step can overrule: the command definition
/// after the source is set, the device calibration as a whole, and the frequency configuration.
/// </summary>
internal class Bode500CalibratorDeviceCalibration : Bode500DeviceCalibration, ICalibratorDeviceCalibration
{
    public Bode500CalibratorDeviceCalibration(IEngine<IEmbeddedDevice> engine) : base(engine, initializeDefaults: true)
    {
    }

    /// <summary> Runs on the command definition after the source calibration, after the pre-action </summary>
    public Action<ICommandDefinition> OutputLevelOverrulingAction { get; set; }

    public Action<ICommandDefinition> PreOutputLevelOverrulingAction { get; set; }

    /// <summary> When true, only <see cref="PreApplyDeviceCalibrationAction"/> runs, the device calibration does not </summary>
    public bool SkipDeviceCalibration { get; set; }

    public Action PreApplyDeviceCalibrationAction { get; set; }

    /// <summary> When true, the device's own frequency configuration is used instead of the calibrator's </summary>
    public bool UseOriginalConfiguration { get; set; }

    internal override FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor> filterQueue) =>
        UseOriginalConfiguration
            ? base.CreateFrequencyConfiguration(setup, filterQueue)
            : new CalibratorFrequencyConfiguration(setup, filterQueue, fSAdc);

    internal override void ApplyDeviceCalibration(MeasurementTask task)
    {
        PreApplyDeviceCalibrationAction?.Invoke();
        if (!SkipDeviceCalibration)
            base.ApplyDeviceCalibration(task);
    }

    public override void ApplyCalibration(IMeasurementTask task)
    {
        // Skipping leaves the measured values raw, the reflection factors included.
        if (SkipDeviceCalibration)
        {
            PreApplyDeviceCalibrationAction?.Invoke();
            return;
        }

        base.ApplyCalibration(task);
    }

    protected override void CalibrateSource(MeasurementTask task)
    {
        base.CalibrateSource(task);
        OutputLevelOverrulingAction.AddPreActions(PreOutputLevelOverrulingAction)?.Invoke(task.Definition);
    }
}
