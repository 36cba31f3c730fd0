/*
 * Sets up a frequency-response analyzer board for single-board calibration tests by turning
 * requested source and local-oscillator frequencies into DDS settings held in CommandDefinition.
 * Each frequency conversion rebuilds the device calibration from the engine's flash, so it always
 * uses the current flash content. Construction and SetToDefault both run Initialize, which
 * replaces the command definition and device configuration with fresh defaults.
 */
using System;
using SolbeLor.BaseCalibrator.Helper;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCalibrator.SingleBoardTests;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.FRAnalyzer.Engine;
using SolbeLor.FRAnalyzer.MidLayer;

namespace SolbeLor.FRAnalyzer.Calibrator;

internal class FRAnalyzerSingleBoardTest
    : SingleBoardTest<FRAnalyzerDeviceConfiguration, FRAnalyzerDeviceCalibration, FRAnalyzerCommandDefinition>
{
    public FRAnalyzerSingleBoardTest(IEngine engine, ICalibrator calibrator) : base(engine, calibrator)
    {
        // The frequency setters write into CommandDefinition, so it has to exist before any of
        // them runs.
        Initialize();
    }

    public override MeasurementTask CreateMeasurementTask()
    {
        return new FRAnalyzerMeasurementTask();
    }

    public override void SetSourceFrequency(double frequency)
    {
        var lDeviceCalibration = CreateDeviceCalibration();
        // CalculateSourceFrequency returns the DDS multiplier, the DDS value and the frequency the
        // device will actually produce. It works from the multiplier switchover frequency and the
        // calibrated fQ.
        var (lDdsMultiplier, lDdsFrequency, lDeviceFrequency) = frequency.CalculateSourceFrequency(CommonDefinitions.DdsMultiplierSwitchoverFrequency, lDeviceCalibration.fQ);
        CommandDefinition.SourceDdsMultiplier = lDdsMultiplier;
        CommandDefinition.SourceDdsFrequency = lDdsFrequency;
        CommandDefinition.SourceDeviceFrequency = lDeviceFrequency;
    }

    public override double GetSourceFrequency()
    {
        // Returns the device frequency that the last SetSourceFrequency computed, not the raw
        // value that was requested.
        return CommandDefinition.SourceDeviceFrequency;
    }

    public override void SetLocalOscillatorFrequency(double frequency)
    {
        var lDeviceCalibration = CreateDeviceCalibration();
        // Computes a 32-bit DDS tuning word as 2^32 · f / fDds; for example, with fDds at 100 MHz
        // a 1 MHz request gives 42949672.96.
        var lDdsFrequency = (Math.Pow(2, 32) * frequency) / lDeviceCalibration.fDds;
        // Convert.ToUInt32 rounds to the nearest integer (ties go to even), giving 42949673 in the
        // example, and throws OverflowException for words outside the uint range, such as a
        // negative frequency.
        CommandDefinition.LocalOscillatorDdsFrequency = Convert.ToUInt32(lDdsFrequency);
    }

    public override double GetLocalOscillatorFrequency()
    {
        var lDeviceCalibration = CreateDeviceCalibration();
        // Inverts the tuning-word formula, so it returns the quantized frequency the DDS produces
        // rather than the exact value passed to the setter.
        return CommandDefinition.LocalOscillatorDdsFrequency * lDeviceCalibration.fDds / Math.Pow(2, 32);
    }

    public override void SetToDefault()
    {
        Initialize();
    }

    protected override double VDdsRef => 1.25;

    protected override double POutNom => 23.0;

    protected override double D5Decibel => 5.0;

    protected override double D10Decibel => 10.0;

    protected override double D20Decibel => 20.0;

    protected override FRAnalyzerDeviceCalibration CreateDeviceCalibration()
    {
        return new FRAnalyzerDeviceCalibration(Engine.Flash.Span);
    }

    protected override FRAnalyzerCommandDefinition CreateCommandDefinition()
    {
        // Defaults: both channel inputs have their 50 ohm resistors switched in and DDS power
        // starts off, built for the calibrator's hardware revision.
        return new FRAnalyzerCommandDefinition(Calibrator.HardwareRevision)
        {
            Channel1Resistor50Ohm = true,
            Channel2Resistor50Ohm = true,
            DdsPowerOn = false
        };
    }

    private void Initialize()
    {
        CommandDefinition = CreateCommandDefinition();
        DeviceConfiguration = new FRAnalyzerDeviceConfiguration();
    }
}
