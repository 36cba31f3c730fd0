/*
 * Adapts the R1 device calibration and single-board test to the calibrator. The calibration
 * subclass adds switchable hooks: an action before calibration is applied, a flag to skip it, a
 * choice between the R1 and the calibrator frequency configuration, and an output-level override
 * run after source calibration with an optional pre-action. The single-board test converts between
 * frequencies in hertz and 32-bit DDS tuning words, using fDds from a calibration rebuilt from the
 * engine's flash on each call. Initialize resets its command definition and device configuration.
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

internal class Bode100R1CalibratorDeviceCalibration : Bode100R1DeviceCalibration, ICalibratorDeviceCalibration
{
    private Action<ICommandDefinition> preOutputLevelOverrulingAction;
    internal override void ReadHardwareRevision(ReadOnlySpan<byte> flash)
    {
        // The hardware revision is the low nibble of flash byte 10, so a byte of 0x12 yields 2.
        HardwareRevision = flash[10] & 0x0F;
    }

    public Bode100R1CalibratorDeviceCalibration(byte[] flash) : base(flash) { }

    public Action<ICommandDefinition> PreOutputLevelOverrulingAction
    {
        get => preOutputLevelOverrulingAction;
        set
        {
            // Assigning the same delegate again raises no change notification.
            if (Equals(preOutputLevelOverrulingAction, value)) return;
            // The pre-action is stored alone and chained onto the override when it runs.
            preOutputLevelOverrulingAction = value;
            OnPropertyChanged();
        }
    }

    private Action<ICommandDefinition> outputLevelOverruling;

    public Action<ICommandDefinition> OutputLevelOverrulingAction
    {
        get => outputLevelOverruling;
        set
        {
            if (Equals(OutputLevelOverrulingAction, value)) return;
            // The override is stored alone; the current pre-action is put in front of it when it runs.
            outputLevelOverruling = value;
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
    /// <summary>
    /// When true, ApplyDeviceCalibration still runs the pre-apply action but leaves out the base
    /// calibration.
    /// </summary>
    private bool skipDeviceCalibration;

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

    internal override FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor> filterQueue)
    {
        // True selects the R1 frequency configuration; false, the default, selects the
        // calibrator's own one. Both get the same setup, filter queue and fSAdc.
        if (UseOriginalConfiguration)
        {
            return new Bode100R1FrequencyConfiguration(setup, filterQueue, fSAdc);
        }
        else
        {
            return new CalibratorFrequencyConfiguration(setup, filterQueue, fSAdc);
        }
    }

    internal override void ApplyDeviceCalibration(MeasurementTask task)
    {
        // The hook runs before the skip check, so it fires even when calibration is skipped.
        PreApplyDeviceCalibrationAction?.Invoke();

        if (SkipDeviceCalibration)
            return;
        base.ApplyDeviceCalibration(task);
    }

    protected override void CalibrateSource(MeasurementTask task)
    {
        base.CalibrateSource(task);
        // Runs only when an override is set, and after the base source calibration, so it receives
        // task.Definition as the base left it.
        OutputLevelOverrulingAction?.AddPreActions(PreOutputLevelOverrulingAction)?.Invoke(task.Definition);
    }
}

internal class Bode100R1SingleBoardTest : SingleBoardTest<Bode100DeviceConfiguration, Bode100R1DeviceCalibration, Bode100R1CommandDefinition>
{
    public Bode100R1SingleBoardTest(IEngine engine, ICalibrator calibrator) : base(engine, calibrator)
    {
        Initialize();
    }

    public override void SetLocalOscillatorFrequency(double frequency)
    {
        var deviceCalibration = CreateDeviceCalibration();

        // Tuning word = 2^32 × f / fDds. For example, if fDds were 100 MHz, 10 MHz gives
        // 429496729.6, which Convert.ToUInt32 rounds to 429496730. It throws OverflowException for
        // results outside the uint range.
        var factor = Math.Pow(2, 32) / deviceCalibration.fDds;
        var ddsValue = factor * frequency;

        CommandDefinition.LocalOscillatorDdsFrequency = Convert.ToUInt32(ddsValue);
    }

    public override double GetLocalOscillatorFrequency()
    {
        var deviceCalibration = CreateDeviceCalibration();
        // Inverse of SetLocalOscillatorFrequency, so it returns the frequency the stored tuning
        // word actually produces, not the one requested.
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
        // The cast truncates instead of rounding, and the frequency is recomputed from that word.
        // With fDds at 100 MHz, 10 MHz becomes word 429496729 and about 9999999.986 Hz.
        CommandDefinition.SourceDdsFrequency = (uint)(Math.Pow(2, 32) * frequency / deviceCalibration.fDds);
        CommandDefinition.SourceDeviceFrequency = CommandDefinition.SourceDdsFrequency * deviceCalibration.fDds / Math.Pow(2, 32);
    }

    public override double GetSourceFrequency()
    {
        // Returns the quantized frequency stored by SetSourceFrequency.
        return CommandDefinition.SourceDeviceFrequency;
    }

    public override void SetToDefault()
    {
        Initialize();
    }

    protected override Bode100R1DeviceCalibration CreateDeviceCalibration()
    {
        // A fresh calibration is parsed from the engine's flash each time, so the frequency
        // methods follow the current flash contents.
        return new Bode100R1DeviceCalibration(Engine.Flash.Span);
    }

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

    protected override Bode100R1CommandDefinition CreateCommandDefinition()
    {
        return new Bode100R1CommandDefinition
        {
            Channel1Resistor50Ohm = true,
            Channel2Resistor50Ohm = true,
            DdsPowerOn = false
        };
    }

    /// <summary>
    /// Called from the constructor and SetToDefault. It replaces both objects, with
    /// Channel1Resistor50Ohm and Channel2Resistor50Ohm set and DdsPowerOn false.
    /// </summary>
    private void Initialize()
    {
        CommandDefinition = CreateCommandDefinition();
        DeviceConfiguration = new Bode100DeviceConfiguration();
    }
}
