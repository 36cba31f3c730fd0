/*
 * Extends the analyzer's device calibration with hooks that calibration routines use to steer a
 * measurement task. ApplyDeviceCalibration runs an optional pre-action and can skip the base
 * calibration. CalibrateSource runs the base source calibration and then an optional action that
 * can change the task's command definition. CreateFrequencyConfiguration picks the frequency
 * configuration type from a flag. Set PreOutputLevelOverrulingAction before
 * OutputLevelOverrulingAction, because the pre-action is only read when the overruling action is
 * assigned.
 */
using System;

using SolbeLor.BaseCalibrator;
using SolbeLor.BaseCalibrator.Helper;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.FRAnalyzer.Engine;
using SolbeLor.FRAnalyzer.MidLayer;
using SolbeLor.Tools.Common.Extensions;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
// ReSharper disable SuggestBaseTypeForParameter

namespace SolbeLor.FRAnalyzer.Calibrator;

/// <summary>
/// Represents the device calibration object.
/// </summary>
internal class FRAnalyzerCalibratorDeviceCalibration
    : FRAnalyzerDeviceCalibration, ICalibratorDeviceCalibration
{
    #region Fields

    private Action<ICommandDefinition>? outputLevelOverruling;
    private Action<ICommandDefinition>? preOutputLevelOverrulingAction;
    private bool skipDeviceCalibration;
    private Action? preApplyDeviceCalibrationAction;
    private bool useOriginalConfiguration;

    #endregion Fields

    public FRAnalyzerCalibratorDeviceCalibration(byte[] flash) : base(flash)
    {
    }

    public Action<ICommandDefinition> OutputLevelOverrulingAction
    {
        get { return outputLevelOverruling; }
        set
        {
            if (object.Equals(this.OutputLevelOverrulingAction, value)) return;
            // The current pre-action is passed to AddPreActions at this moment. Changing
            // PreOutputLevelOverrulingAction later has no effect on the stored delegate until this
            // setter runs again with a different value.
            outputLevelOverruling = value.AddPreActions(PreOutputLevelOverrulingAction);
            OnPropertyChanged();
        }
    }

    public Action<ICommandDefinition> PreOutputLevelOverrulingAction
    {
        get { return preOutputLevelOverrulingAction; }
        set
        {
            // A change here only notifies listeners. It does not rebuild the delegate already
            // stored in OutputLevelOverrulingAction.
            if (object.Equals(preOutputLevelOverrulingAction, value)) return;
            // Stores the assigned value alone.
            preOutputLevelOverrulingAction = value;
            OnPropertyChanged();
        }
    }

    public bool SkipDeviceCalibration
    {
        get { return skipDeviceCalibration; }
        set
        {
            if (skipDeviceCalibration == value) return;
            skipDeviceCalibration = value;
            OnPropertyChanged();
        }
    }

    public Action PreApplyDeviceCalibrationAction
    {
        get { return preApplyDeviceCalibrationAction; }
        set
        {
            if (object.Equals(preApplyDeviceCalibrationAction, value)) return;
            preApplyDeviceCalibrationAction = value;
            OnPropertyChanged();
        }
    }

    public bool UseOriginalConfiguration
    {
        get { return useOriginalConfiguration; }
        set
        {
            if (useOriginalConfiguration == value) return;
            useOriginalConfiguration = value;
            OnPropertyChanged();
        }
    }

    internal override FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration setup,
        System.Collections.Generic.IEnumerable<ISamplesProcessor> filterQueue)
    {
        // With the default flag value of false, the calibrator-specific configuration is used.
        // Setting the flag to true switches to the analyzer's normal configuration. Both receive
        // the same setup, filter queue and inherited fSAdc.
        if (!UseOriginalConfiguration)
            return new CalibratorFrequencyConfiguration(setup, filterQueue, fSAdc);
        return new FRAnalyzerFrequencyConfiguration(setup, filterQueue, fSAdc);
    }

    internal override void ApplyDeviceCalibration(MeasurementTask task)
    {
        // The pre-action runs even when SkipDeviceCalibration is true, so it still fires for tasks
        // whose base calibration is skipped.
        if (PreApplyDeviceCalibrationAction != null) PreApplyDeviceCalibrationAction();
        if (SkipDeviceCalibration == false) base.ApplyDeviceCalibration(task);
    }

    protected override void CalibrateSource(MeasurementTask task)
    {
        base.CalibrateSource(task);
        // Runs after the base source calibration, so anything it writes into task.Definition takes
        // effect last.
        OutputLevelOverrulingAction?.Invoke(task.Definition);
    }
}
