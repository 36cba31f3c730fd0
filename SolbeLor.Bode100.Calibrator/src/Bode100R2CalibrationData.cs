/*
 * Adapts the R2 device calibration and single-board test to the calibrator, matching the R1 pair
 * except in how the source frequency is set. The calibration subclass carries the same hooks: a
 * pre-apply action, a skip flag, a choice of R2 or calibrator frequency configuration, and an
 * output-level override with a pre-action chained onto it after source calibration. The
 * single-board test rebuilds an R2 calibration from the engine's flash on each call. The local
 * oscillator uses a plain 32-bit DDS word from fDds, while the source goes through
 * CalculateSourceFrequency with fQ and a multiplier.
 */
using System;
using System.Collections.Generic;
using SolbeLor.Bode100.Engine;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.BaseCalibrator;
using SolbeLor.BaseCalibrator.Helper;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCalibrator.SingleBoardTests;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.Bode100.Calibrator;

internal class Bode100R2CalibratorDeviceCalibration : Bode100R2DeviceCalibration, ICalibratorDeviceCalibration
{
    private Action<ICommandDefinition> outputLevelOverruling;
    internal override void ReadHardwareRevision(ReadOnlySpan<byte> flash)
    {
        // Same layout as R1: the low nibble of flash byte 10, so 0x2A gives 10.
        HardwareRevision = flash[10] & 0x0F;
    }

    public Bode100R2CalibratorDeviceCalibration(byte[] flash) : base(flash) { }

    public Action<ICommandDefinition> OutputLevelOverrulingAction
    {
        get => outputLevelOverruling;
        set
        {
            // Compared through the getter, which reads the same field; equal delegates raise no
            // notification.
            if (Equals(OutputLevelOverrulingAction, value)) return;
            // The override is stored alone; the current pre-action is put in front of it when it runs.
            outputLevelOverruling = value;
            OnPropertyChanged();
        }
    }

    private Action<ICommandDefinition> preOutputLevelOverrulingAction;
    public Action<ICommandDefinition> PreOutputLevelOverrulingAction
    {
        get => preOutputLevelOverrulingAction;
        set
        {
            if (Equals(preOutputLevelOverrulingAction, value)) return;
            // The pre-action is stored alone and chained onto the override when it runs.
            preOutputLevelOverrulingAction = value;
            OnPropertyChanged();
        }
    }

    private bool skipDeviceCalibration;

    /// <summary>
    /// Skipping leaves ApplyDeviceCalibration with only the pre-apply hook to run.
    /// </summary>
    public bool SkipDeviceCalibration
    {
        get => skipDeviceCalibration;
        set
        {
            if (skipDeviceCalibration == value) return;
            skipDeviceCalibration = value;
            OnPropertyChanged();
        }
    }

    private bool useOriginalConfiguration;

    public bool UseOriginalConfiguration
    {
        get => useOriginalConfiguration;
        set
        {
            if (useOriginalConfiguration == value) return;
            useOriginalConfiguration = value;
            OnPropertyChanged();
        }
    }

    private Action preApplyDeviceCalibrationAction;
    public Action PreApplyDeviceCalibrationAction
    {
        get => preApplyDeviceCalibrationAction;
        set
        {
            if (Equals(preApplyDeviceCalibrationAction, value)) return;
            preApplyDeviceCalibrationAction = value;
            OnPropertyChanged();
        }
    }

    internal override FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor> filterQueue)
    {
        // The flag is read each time a frequency configuration is created, so toggling it affects
        // only configurations created later.
        if (UseOriginalConfiguration)
        {
            return new Bode100R2FrequencyConfiguration(setup, filterQueue, fSAdc);
        }
        else
        {
            return new CalibratorFrequencyConfiguration(setup, filterQueue, fSAdc);
        }
    }

    internal override void ApplyDeviceCalibration(MeasurementTask task)
    {
        // Invoked with no arguments before the skip check, on every apply.
        PreApplyDeviceCalibrationAction?.Invoke();

        if (SkipDeviceCalibration)
            return;
        base.ApplyDeviceCalibration(task);
    }

    protected override void CalibrateSource(MeasurementTask task)
    {
        base.CalibrateSource(task);
        // The override gets task.Definition after base.CalibrateSource. With no override set
        // nothing runs, even if a pre-action exists.
        OutputLevelOverrulingAction?.AddPreActions(PreOutputLevelOverrulingAction)?.Invoke(task.Definition);
    }
}

internal class Bode100R2SingleBoardTest : SingleBoardTest<Bode100DeviceConfiguration, Bode100R2DeviceCalibration, Bode100R2CommandDefinition>
{
    public Bode100R2SingleBoardTest(IEngine engine, ICalibrator calibrator) : base(engine, calibrator)
    {
        Initialize();
    }

    public override void SetLocalOscillatorFrequency(double frequency)
    {
        var deviceCalibration = CreateDeviceCalibration();

        // Computes 2^32 × f / fDds in one expression, and Convert.ToUInt32 rounds to the nearest
        // word. For example, if fDds were 100 MHz, 25 MHz gives exactly 1073741824.
        var factor = Math.Pow(2, 32) * frequency / deviceCalibration.fDds;
        CommandDefinition.LocalOscillatorDdsFrequency = Convert.ToUInt32(factor);
    }

    public override double GetLocalOscillatorFrequency()
    {
        var deviceCalibration = CreateDeviceCalibration();
        // Converts the stored word back to hertz with the same fDds.
        var frequency = CommandDefinition.LocalOscillatorDdsFrequency * deviceCalibration.fDds / Math.Pow(2, 32);

        return frequency;
    }

    public override MeasurementTask CreateMeasurementTask()
    {
        return new Bode100MeasurementTask();
    }

    public override void SetSourceFrequency(double frequency)
    {
        var deviceCalibration = CreateDeviceCalibration();
        // The multiplier, DDS word and output frequency all come from CalculateSourceFrequency,
        // given DdsMultiplierSwitchoverFrequency and fQ rather than fDds.
        var (ddsMultiplier, ddsFrequency, sourceOutputFrequency) = frequency.CalculateSourceFrequency(
            CommonDefinitions.DdsMultiplierSwitchoverFrequency, deviceCalibration.fQ);

        CommandDefinition.SourceDeviceFrequency = sourceOutputFrequency;
        CommandDefinition.SourceDdsMultiplier = ddsMultiplier;
        CommandDefinition.SourceDdsFrequency = ddsFrequency;
    }

    public override double GetSourceFrequency()
    {
        // Returns the sourceOutputFrequency stored by SetSourceFrequency rather than the requested
        // value.
        return CommandDefinition.SourceDeviceFrequency;
    }

    public override void SetToDefault()
    {
        Initialize();
    }

    protected override Bode100R2DeviceCalibration CreateDeviceCalibration()
    {
        // Built from the flash span on each call, unlike the calibrator subclass, which takes a
        // byte array.
        return new Bode100R2DeviceCalibration(Engine.Flash.Span);
    }

    /// <summary>
    /// Fixed constants for the base test, identical to the R1 values.
    /// </summary>
    protected override double VDdsRef
    {
        get { return 1.25; }
    }

    protected override double POutNom
    {
        get { return 11; }
    }

    protected override double D5Decibel
    {
        get { return 5; }
    }

    protected override double D10Decibel
    {
        get { return 10; }
    }

    protected override double D20Decibel
    {
        get { return 20; }
    }

    protected override Bode100R2CommandDefinition CreateCommandDefinition()
    {
        return new Bode100R2CommandDefinition
        {
            Channel1Resistor50Ohm = true,
            Channel2Resistor50Ohm = true,
            DdsPowerOn = false
        };
    }

    /// <summary>
    /// Shared by the constructor and SetToDefault, so a reset discards every command and
    /// configuration change made since.
    /// </summary>
    private void Initialize()
    {
        CommandDefinition = CreateCommandDefinition();
        DeviceConfiguration = new Bode100DeviceConfiguration();
    }
}
