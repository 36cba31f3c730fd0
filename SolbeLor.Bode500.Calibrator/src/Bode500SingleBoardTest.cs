using System;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCalibrator.SingleBoardTests;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode500.Engine;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.EmbeddedDevice.Interfaces;

namespace SolbeLor.Bode500.Calibrator;

/// <summary>
/// Single-board test of the Bode 500: source and local oscillator are set through their 48-bit DDS
/// words, the output level through the two attenuator chains and the DAC level, and levels,
/// offsets and the frequency reference input go through the status interface of the board.
/// </summary>
internal class Bode500SingleBoardTest : SingleBoardTest<Bode500DeviceConfiguration, Bode500DeviceCalibration, Bode500CommandDefinition>
{
    private static readonly double TwoPow48 = Math.Pow(2, 48);

    private readonly Func<Bode500DeviceCalibration> deviceCalibration;

    public Bode500SingleBoardTest(IEngine engine, ICalibrator calibrator, Func<Bode500DeviceCalibration> deviceCalibration) : base(engine, calibrator)
    {
        this.deviceCalibration = deviceCalibration;
        SetToDefault();
    }

    private IEmbeddedDevice Device => ((IEngine<IEmbeddedDevice>)Engine).Device;

    public override MeasurementTask CreateMeasurementTask() => new Bode500MeasurementTask();

    public override void SetSourceFrequency(double frequency)
    {
        CommandDefinition.SourceDdsFrequency = ToDdsWord(frequency);
        CommandDefinition.SourceDeviceFrequency = FromDdsWord(CommandDefinition.SourceDdsFrequency);
    }

    public override double GetSourceFrequency() => CommandDefinition.SourceDeviceFrequency;

    public override void SetLocalOscillatorFrequency(double frequency)
    {
        CommandDefinition.LocalOscillatorDdsFrequency = ToDdsWord(frequency);
        CommandDefinition.LocalOscillatorDeviceFrequency = FromDdsWord(CommandDefinition.LocalOscillatorDdsFrequency);
    }

    public override double GetLocalOscillatorFrequency() => FromDdsWord(CommandDefinition.LocalOscillatorDdsFrequency);

    /// <summary> Chooses both attenuator chains and the DAC level as a measurement at 1 kHz does </summary>
    public override void SetOutputLevelDBm(double dBm) => Bode500CalibrationHelper.SetOutputLevel(CommandDefinition, CreateDeviceCalibration(), dBm, 0);

    public override double GetOutputLevelDBm() => Bode500CalibrationHelper.GetOutputLevel(CommandDefinition, CreateDeviceCalibration(), 0);

    public override void SetToDefault()
    {
        CommandDefinition = CreateCommandDefinition();
        DeviceConfiguration = new Bode500DeviceConfiguration();
    }

    /// <summary> DAC level of the source and the detector levels of both channels </summary>
    public override (ushort InA, ushort InB, ushort InR) MeasureLevels()
    {
        var levels = Device.WriteCommand(new GetLevelsCommand());
        return (levels.DetectorCH1, levels.DetectorCH2, levels.SourceLevel);
    }

    /// <summary> Sets offset 2 and, if given, offset 3 of the source DC compensation </summary>
    public override void SetSourceOffset(ushort[] offsets)
    {
        CommandDefinition.Offset2Correction = offsets[0];
        if (offsets.Length > 1)
            CommandDefinition.Offset3Correction = offsets[1];
        var command = new SetSourceOffsetCommand();
        command.SourceOffsetData.Offset2 = CommandDefinition.Offset2Correction;
        command.SourceOffsetData.Offset3 = CommandDefinition.Offset3Correction;
        Device.WriteCommand(command);
    }

    /// <summary> Counter value of the frequency reference input </summary>
    public override int MeasureFrequencyReferenceInputState() => (int)Device.WriteCommand(new GetFrequencyCorrectionCommand()).CounterValue;

    /// <summary> The Bode 500 sets its level through <see cref="SetOutputLevelDBm"/>, not through 5, 10 and 20 dB stages </summary>
    protected override double VDdsRef => throw new NotSupportedException();

    protected override double POutNom => CreateDeviceCalibration().PNom;

    protected override double D5Decibel => throw new NotSupportedException();

    protected override double D10Decibel => throw new NotSupportedException();

    protected override double D20Decibel => throw new NotSupportedException();

    protected override Bode500DeviceCalibration CreateDeviceCalibration() => deviceCalibration();

    protected override Bode500CommandDefinition CreateCommandDefinition() =>
        new()
        {
            CommandTime = CommonBode500Definitions.MinCommandTime,
            Channel1Resistor50Ohm = true,
            Channel2Resistor50Ohm = true,
            Offset1Correction = 0x0800,
            Offset2Correction = 0x0800,
            Offset3Correction = 0x0800,
            LocalOscillatorDdsDacSignalLevel = 1023,
            SourceOn = false
        };

    private ulong ToDdsWord(double frequency) => Convert.ToUInt64(TwoPow48 * frequency / CreateDeviceCalibration().fDds);

    private double FromDdsWord(ulong ddsWord) => ddsWord * CreateDeviceCalibration().fDds / TwoPow48;
}
