/*
 * Describes one Bode500 measurement command. It holds the command timing, the source and
 * local-oscillator frequencies, and the hardware switch states inherited from
 * HardwareConfiguration, and many explicit interface members simply forward to those inherited
 * properties. The source attenuator is stored as two six-bit fields and surfaced as the
 * Bode500SourceAttenuator flags enum, whose bits 0-5 are the first placement and bits 6-11 the
 * second. Clone copies a command for reuse in a sequence. CalculateRequiredDelay compares switch
 * states with the previous command to pick a wait time, and PrepareCommand serializes the command
 * into a report buffer.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Interfaces;
using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.EmbeddedDevice.Data;
using static SolbeLor.BaseCommon.CommonDefinitions;
using static SolbeLor.BaseCommon.CommonBode500Definitions;

namespace SolbeLor.Bode500.Engine;

/// <inheritdoc cref="IBodeCommandDefinition" />
internal class Bode500CommandDefinition : HardwareConfiguration, IBodeCommandDefinition
{
    /// <summary>
    /// Backing field for CommandTime; it stays 0 until CommandTime is assigned, and Clone and
    /// PrepareCommand read it directly rather than through the property.
    /// </summary>
    private uint commandTime;

    /// <inheritdoc />
    public ushort CommandIndex { get; set; }

    /// <inheritdoc />
    public uint CommandTime
    {
        get => this.commandTime;
        // Values below CommonBode500Definitions.MinCommandTime are raised to it, so assigning 0
        // stores the minimum; larger values are stored unchanged, with no upper cap applied here.
        set => this.commandTime = Math.Max(value, CommonBode500Definitions.MinCommandTime);
    }

    /// <inheritdoc />
    public uint MaxCommandTime => CommonBode500Definitions.MaxCommandTime;

    /// <inheritdoc />
    public uint TotalCommandTime { get; set; }

    /// <inheritdoc />
    public double SourceDeviceFrequency { get; set; }

    /// <inheritdoc />
    public double LocalOscillatorDeviceFrequency { get; set; }

    /// <inheritdoc />
    public double IntermediateFrequency { get; set; }

    /// <inheritdoc />
    ushort ICommandDefinition.SourceAttenuator
    {
        // Rebuilds the 12-bit value from the two six-bit fields, with the second placement in bits
        // 6-11. Example: SourceAttenuator1 = 1 and SourceAttenuator2 = 33 give (33 << 6) | 1 =
        // 2113, which is Attenuator1_0P5dB, Attenuator2_0P5dB and Attenuator2_16dB.
        get => (ushort) ((this.SourceAttenuator2 << 6) | this.SourceAttenuator1);
        set
        {
            // The low six bits go to the first placement and bits 6-11 to the second; bits 12-15
            // of the value are dropped, so setting 0x1000 stores nothing.
            this.SourceAttenuator1 = (byte) (value & 63);
            this.SourceAttenuator2 = (byte) ((value >> 6) & 63);
        }
    }

    /// <inheritdoc />
    public bool Channel1Attenuator10dB1
    {
        // Bode500 has no such attenuator: reading always yields false, and any assignment, even of
        // false, throws NotSupportedException.
        get => false;
        set => throw new NotSupportedException(Exceptions.NotSupportedByDevice);
    }

    /// <inheritdoc />
    public bool Channel2Attenuator10dB1
    {
        // Same behaviour as Channel1Attenuator10dB1: always false, and the setter throws.
        get => false;
        set => throw new NotSupportedException(Exceptions.NotSupportedByDevice);
    }

    /// <inheritdoc />
    public bool Channel1Attenuator10dB2
    {
        // Same behaviour as Channel1Attenuator10dB1.
        get => false;
        set => throw new NotSupportedException(Exceptions.NotSupportedByDevice);
    }

    /// <inheritdoc />
    public bool Channel2Attenuator10dB2
    {
        // Same behaviour as Channel1Attenuator10dB1.
        get => false;
        set => throw new NotSupportedException(Exceptions.NotSupportedByDevice);
    }

    /// <inheritdoc />
    bool IImpedanceBridgeDefinition.Channel1ImpedanceBridge
    {
        // IImpedanceBridgeDefinition and IBodeCommandDefinition both map Channel1ImpedanceBridge
        // onto this one inherited property, so a write through either interface is seen by the
        // other and changes bit 3 of PathSwitchingDelayIndex.
        get => this.Channel1ImpedanceBridge;
        set => this.Channel1ImpedanceBridge = value;
    }

    /// <inheritdoc />
    bool IImpedanceBridgeDefinition.Channel2ImpedanceBridge
    {
        // Shared with IBodeCommandDefinition.Channel2ImpedanceBridge; feeds bit 4 of
        // PathSwitchingDelayIndex.
        get => this.Channel2ImpedanceBridge;
        set => this.Channel2ImpedanceBridge = value;
    }

    /// <inheritdoc />
    bool ILinearPathDefinition.Channel1Linear
    {
        // Forwards to the inherited flag that also sets bit 1 of PathSwitchingDelayIndex.
        get => this.Channel1Linear;
        set => this.Channel1Linear = value;
    }

    /// <inheritdoc />
    bool ILinearPathDefinition.Channel2Linear
    {
        // Forwards to the inherited flag behind bit 2 of PathSwitchingDelayIndex.
        get => this.Channel2Linear;
        set => this.Channel2Linear = value;
    }

    /// <inheritdoc />
    bool IEmbeddedEngineCommandDefinition.SourceOn
    {
        get => this.SourceOn;
        set => this.SourceOn = value;
    }

    /// <inheritdoc />
    bool IBodeCommandDefinition.Channel1Resistor50Ohm
    {
        // Feeds bit 6 of HardwareDelayIndex.
        get => this.Channel1Resistor50Ohm;
        set => this.Channel1Resistor50Ohm = value;
    }

    /// <inheritdoc />
    bool IBodeCommandDefinition.Channel2Resistor50Ohm
    {
        // Feeds bit 7 of HardwareDelayIndex.
        get => this.Channel2Resistor50Ohm;
        set => this.Channel2Resistor50Ohm = value;
    }

    /// <inheritdoc />
    bool IBodeCommandDefinition.Channel1ImpedanceBridge
    {
        // Same backing property as the IImpedanceBridgeDefinition member above.
        get => this.Channel1ImpedanceBridge;
        set => this.Channel1ImpedanceBridge = value;
    }

    /// <inheritdoc />
    bool IBodeCommandDefinition.Channel2ImpedanceBridge
    {
        get => this.Channel2ImpedanceBridge;
        set => this.Channel2ImpedanceBridge = value;
    }

    /// <inheritdoc />
    bool IBodeCommandDefinition.Channel1DC
    {
        // Feeds bit 4 of HardwareDelayIndex.
        get => this.Channel1DC;
        set => this.Channel1DC = value;
    }

    /// <inheritdoc />
    bool IBodeCommandDefinition.Channel2DC
    {
        // Feeds bit 5 of HardwareDelayIndex.
        get => this.Channel2DC;
        set => this.Channel2DC = value;
    }

    /// <inheritdoc />
    ushort ICommandDefinition.SourceDdsDacSignalLevel
    {
        get => this.SourceDdsDacSignalLevel;
        set => this.SourceDdsDacSignalLevel = value;
    }

    /// <inheritdoc />
    ulong ICommandDefinition.SourceDdsFrequency
    {
        get => this.SourceDdsFrequency;
        set => this.SourceDdsFrequency = value;
    }

    /// <inheritdoc />
    ulong ICommandDefinition.LocalOscillatorDdsFrequency
    {
        get => this.LocalOscillatorDdsFrequency;
        set => this.LocalOscillatorDdsFrequency = value;
    }

    /// <inheritdoc />
    bool ICommandDefinition.MeasureRFSignals
    {
        get => this.MeasureRFSignals;
        set => this.MeasureRFSignals = value;
    }

    /// <inheritdoc />
    bool ICommandDefinition.Channel1Attenuator20dB
    {
        // Feeds bit 1 of HardwareDelayIndex.
        get => this.Channel1Attenuator20dB;
        set => this.Channel1Attenuator20dB = value;
    }

    /// <inheritdoc />
    bool ICommandDefinition.Channel2Attenuator20dB
    {
        // Feeds bit 2 of HardwareDelayIndex.
        get => this.Channel2Attenuator20dB;
        set => this.Channel2Attenuator20dB = value;
    }

    /// <summary>
    /// Gets or sets a value that configures the source attenuator of Bode500.
    /// </summary>
    public Bode500SourceAttenuator SourceAttenuator
    {
        // Round-trips through the packed ICommandDefinition.SourceAttenuator. On set, the enum
        // value is split into the two six-bit fields, and on get it is rebuilt from them. Every
        // defined flag lies in the low twelve bits and survives unchanged.
        get => (Bode500SourceAttenuator) ((ICommandDefinition) this).SourceAttenuator;
        set => ((ICommandDefinition) this).SourceAttenuator = (ushort) value;
    }

    /// <inheritdoc />
    public double PathSwitchSettlingTime { get; set; }

    /// <inheritdoc />
    public int PathSwitchingDelayIndex
    {
        get
        {
            // Bit 0 is never set, and the four path switches occupy bits 1-4. For example,
            // Channel1Linear plus Channel2ImpedanceBridge gives 2 + 16 = 18.
            // CalculateRequiredDelay only compares this number for equality with the previous
            // command, so any change in these four switches counts as a path change.
            int index = 0;
            index |= (this.Channel1Linear ? 1 : 0) << 1;
            index |= (this.Channel2Linear ? 1 : 0) << 2;
            index |= (this.Channel1ImpedanceBridge ? 1 : 0) << 3;
            index |= (this.Channel2ImpedanceBridge ? 1 : 0) << 4;
            return index;
        }
    }

    /// <inheritdoc />
    public int HardwareDelayIndex
    {
        get
        {
            // Six switches map to bits 1, 2, 4, 5, 6 and 7, while bits 0 and 3 stay clear.
            // Example: Channel1Attenuator20dB with Channel2DC gives 2 + 32 = 34, and all six set
            // give 246. Like PathSwitchingDelayIndex, it is only compared for equality in
            // CalculateRequiredDelay.
            int hardwareDelayIndex = 0;
            hardwareDelayIndex |= (this.Channel1Attenuator20dB ? 1 : 0) << 1;
            hardwareDelayIndex |= (this.Channel2Attenuator20dB ? 1 : 0) << 2;
            hardwareDelayIndex |= (this.Channel1DC ? 1 : 0) << 4;
            hardwareDelayIndex |= (this.Channel2DC ? 1 : 0) << 5;
            hardwareDelayIndex |= (this.Channel1Resistor50Ohm ? 1 : 0) << 6;
            hardwareDelayIndex |= (this.Channel2Resistor50Ohm ? 1 : 0) << 7;
            return hardwareDelayIndex;
        }
    }

    /// <inheritdoc />
    public double DeviceSpecificHardwareDelay => 0.1763125;

    /// <inheritdoc />
    public ICommandDefinition Clone(uint? newCommandTime = null, uint? newTotalCommandTime = null)
    {
        // The times go through the initializer, so CommandTime is clamped by its setter again.
        // Passing null, or default, which is null for uint?, keeps this command's values. DataMask
        // is not among the copied members, so the new instance has its initializer value,
        // byte.MaxValue.
        Bode500CommandDefinition newCommand = new()
        {
            CommandIndex = this.CommandIndex,
            CommandTime = newCommandTime ?? this.commandTime,
            TotalCommandTime = newTotalCommandTime ?? this.TotalCommandTime,
            SourceOn = this.SourceOn,

            // DDS1
            SourceDdsDacSignalLevel = this.SourceDdsDacSignalLevel,
            SourceDdsFrequency = this.SourceDdsFrequency,
            SourceDdsPhase = this.SourceDdsPhase,
            SourceDeviceFrequency = this.SourceDeviceFrequency,

            // DDS3
            LocalOscillatorDdsFrequency = this.LocalOscillatorDdsFrequency,
            LocalOscillatorDeviceFrequency = this.LocalOscillatorDeviceFrequency,
            LocalOscillatorDdsDacSignalLevel = this.LocalOscillatorDdsDacSignalLevel,
            LocalOscillatorDdsPhase = this.LocalOscillatorDdsPhase,

            // CommonValues
            MeasureRFSignals = this.MeasureRFSignals,
            IntermediateFrequency = this.IntermediateFrequency,

            // previous DDS5
            SourceAttenuator = this.SourceAttenuator,

            // previous DDS6
            Offset1Correction = this.Offset1Correction,
            Offset2Correction = this.Offset2Correction,
            Offset3Correction = this.Offset3Correction,
            Channel1Resistor50Ohm = this.Channel1Resistor50Ohm,
            Channel2Resistor50Ohm = this.Channel2Resistor50Ohm,
            Channel1DC = this.Channel1DC,
            Channel2DC = this.Channel2DC,
            Channel1Linear = this.Channel1Linear,
            Channel2Linear = this.Channel2Linear,
            Channel1ImpedanceBridge = this.Channel1ImpedanceBridge,
            Channel2ImpedanceBridge = this.Channel2ImpedanceBridge,
            Channel1Attenuator20dB = this.Channel1Attenuator20dB,
            Channel2Attenuator20dB = this.Channel2Attenuator20dB,

            PowerSupplyFrequency = this.PowerSupplyFrequency,
            PathSwitchSettlingTime = this.PathSwitchSettlingTime
        };
        return newCommand;
    }

    /// <inheritdoc />
    public double CalculateRequiredDelay(ICommandDefinition previousCommand, double? minDelay = null)
    {
        // A null minDelay fails the lifted comparison, so null and any value below 1 enter this
        // branch. If the previous command is a Bode500CommandDefinition with the same
        // HardwareDelayIndex, the caller's value is kept, with null becoming 0. Otherwise,
        // including when the previous command is null or another type, the value becomes 1.
        if (!(minDelay >= 1))
        {
            minDelay = HardwareDelayIndex == (previousCommand as Bode500CommandDefinition)?.HardwareDelayIndex ? minDelay.GetValueOrDefault() : 1d;
        }

        // minDelay is non-null here. If it is already at least the settling time, it is returned
        // as is; otherwise the settling time is used only when the path switches differ from the
        // previous command. Example: minDelay null, same hardware index and PathSwitchSettlingTime
        // 5 give 0 from the first step, then 5 if the path index changed, or 0 if it did not.
        if (!(minDelay >= this.PathSwitchSettlingTime))
        {
            return PathSwitchingDelayIndex == (previousCommand as Bode500CommandDefinition)?.PathSwitchingDelayIndex ? (double) minDelay! : this.PathSwitchSettlingTime;
        }

        return (double) minDelay!;
    }

    /// <inheritdoc />
    public unsafe int PrepareCommand(Span<byte> buffer)
    {
        // Report layout: byte 0 holds the report index, bytes 1-2 CommandIndex, bytes 3-6 the
        // command time, and the hardware bytes start at offset 7.
        buffer[0] = (byte) Bsp1ReportIndex;
        // Pinning the span start lets the ushort and int be stored directly at offsets 1 and 3 in
        // the machine's native byte order.
        fixed (byte* ptr = &MemoryMarshal.GetReference(buffer))
        {
            *(ushort*) (ptr + 1) = this.CommandIndex;
            *(int*) (ptr + 3) = (int) this.commandTime;
        }

        ref var hardwareSlice = ref buffer;
        // Everything after the seven header bytes is handed to the inherited serializer together
        // with DataMask, which defaults to byte.MaxValue.
        this.PrepareHardwareBytes(hardwareSlice.Slice(7, hardwareSlice.Length - 7), this.DataMask);
        // The returned length is fixed and does not depend on the buffer size or on what
        // PrepareHardwareBytes writes.
        return 37; // 7 + 30
    }

    /// <inheritdoc />
    public byte DataMask { get; set; } = byte.MaxValue;
}

/// <summary>
/// Defines attenuator configuration of Bode500 source (all attenuators are more than one placement, number in description defines placement).
/// </summary>
[Flags]
public enum Bode500SourceAttenuator : ushort
{
    /// <summary>
    /// No attenuator.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.NoAttenuation), ResourceType = typeof(Properties.Resources))]
    NoAttenuation = 0,

    /// <summary>
    /// 0.5dB attenuator on first placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator1_0P5dB), ResourceType = typeof(Properties.Resources))]
    Attenuator1_0P5dB = 1,

    /// <summary>
    /// 1dB attenuator on first placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator1_1dB), ResourceType = typeof(Properties.Resources))]
    Attenuator1_1dB = 2,

    /// <summary>
    /// 2dB attenuator on first placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator1_2dB), ResourceType = typeof(Properties.Resources))]
    Attenuator1_2dB = 4,

    /// <summary>
    /// 4dB attenuator on first placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator1_4dB), ResourceType = typeof(Properties.Resources))]
    Attenuator1_4dB = 8,

    /// <summary>
    /// 8dB attenuator on first placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator1_8dB), ResourceType = typeof(Properties.Resources))]
    Attenuator1_8dB = 16,

    /// <summary>
    /// 16dB attenuator on first placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator1_16dB), ResourceType = typeof(Properties.Resources))]
    Attenuator1_16dB = 32,

    /// <summary>
    /// 0.5dB attenuator on second placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator2_0P5dB), ResourceType = typeof(Properties.Resources))]
    Attenuator2_0P5dB = 64,

    /// <summary>
    /// 1dB attenuator on second placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator2_1dB), ResourceType = typeof(Properties.Resources))]
    Attenuator2_1dB = 128,

    /// <summary>
    /// 2dB attenuator on second placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator2_2dB), ResourceType = typeof(Properties.Resources))]
    Attenuator2_2dB = 256,

    /// <summary>
    /// 4dB attenuator on second placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator2_4dB), ResourceType = typeof(Properties.Resources))]
    Attenuator2_4dB = 512,

    /// <summary>
    /// 8dB attenuator on second placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator2_8dB), ResourceType = typeof(Properties.Resources))]
    Attenuator2_8dB = 1024,

    /// <summary>
    /// 16dB attenuator on second placement.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator2_16dB), ResourceType = typeof(Properties.Resources))]
    Attenuator2_16dB = 2048,

    // Other names of the same attenuators, as the mid layer's calibration (SolbeLor.Bode500.MidLayer) reads them: by bit value
    // (Attenuator0DB..Attenuator2048DB, the keys of the calibration document), the lower-case "p" names,
    // and D60..D1p86 for the first placement, D60R2..D1p86R2 for the second (largest to smallest step).
    [Display(Name = nameof(Properties.Resources.NoAttenuation), ResourceType = typeof(Properties.Resources))]
    Attenuator0DB = NoAttenuation,
    /// <summary>
    /// Because these names share values with the members above, Enum.ToString and Enum.GetName may
    /// return any of the names for such a value. Code needing a specific name should therefore not
    /// rely on them. The Display attributes repeat those of the matching primary member, so either
    /// name shows the same text.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator1_0P5dB), ResourceType = typeof(Properties.Resources))]
    Attenuator1DB = Attenuator1_0P5dB,
    [Display(Name = nameof(Properties.Resources.Attenuator1_1dB), ResourceType = typeof(Properties.Resources))]
    Attenuator2DB = Attenuator1_1dB,
    [Display(Name = nameof(Properties.Resources.Attenuator1_2dB), ResourceType = typeof(Properties.Resources))]
    Attenuator4DB = Attenuator1_2dB,
    [Display(Name = nameof(Properties.Resources.Attenuator1_4dB), ResourceType = typeof(Properties.Resources))]
    Attenuator8DB = Attenuator1_4dB,
    [Display(Name = nameof(Properties.Resources.Attenuator1_8dB), ResourceType = typeof(Properties.Resources))]
    Attenuator16DB = Attenuator1_8dB,
    [Display(Name = nameof(Properties.Resources.Attenuator1_16dB), ResourceType = typeof(Properties.Resources))]
    Attenuator32DB = Attenuator1_16dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_0P5dB), ResourceType = typeof(Properties.Resources))]
    Attenuator64DB = Attenuator2_0P5dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_1dB), ResourceType = typeof(Properties.Resources))]
    Attenuator128DB = Attenuator2_1dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_2dB), ResourceType = typeof(Properties.Resources))]
    Attenuator256DB = Attenuator2_2dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_4dB), ResourceType = typeof(Properties.Resources))]
    Attenuator512DB = Attenuator2_4dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_8dB), ResourceType = typeof(Properties.Resources))]
    Attenuator1024DB = Attenuator2_8dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_16dB), ResourceType = typeof(Properties.Resources))]
    Attenuator2048DB = Attenuator2_16dB,
    /// <summary>
    /// Differ from the primary names only in the letter case of the p.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator1_0P5dB), ResourceType = typeof(Properties.Resources))]
    Attenuator1_0p5dB = Attenuator1_0P5dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_0P5dB), ResourceType = typeof(Properties.Resources))]
    Attenuator2_0p5dB = Attenuator2_0P5dB,
    /// <summary>
    /// Listed from the highest first-placement bit (32) down to the lowest (1); the R2 names below
    /// do the same for bits 2048 down to 64.
    /// </summary>
    [Display(Name = nameof(Properties.Resources.Attenuator1_16dB), ResourceType = typeof(Properties.Resources))]
    D60 = Attenuator1_16dB,
    [Display(Name = nameof(Properties.Resources.Attenuator1_8dB), ResourceType = typeof(Properties.Resources))]
    D30 = Attenuator1_8dB,
    [Display(Name = nameof(Properties.Resources.Attenuator1_4dB), ResourceType = typeof(Properties.Resources))]
    D15 = Attenuator1_4dB,
    [Display(Name = nameof(Properties.Resources.Attenuator1_2dB), ResourceType = typeof(Properties.Resources))]
    D7p5 = Attenuator1_2dB,
    [Display(Name = nameof(Properties.Resources.Attenuator1_1dB), ResourceType = typeof(Properties.Resources))]
    D3p75 = Attenuator1_1dB,
    [Display(Name = nameof(Properties.Resources.Attenuator1_0P5dB), ResourceType = typeof(Properties.Resources))]
    D1p86 = Attenuator1_0P5dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_16dB), ResourceType = typeof(Properties.Resources))]
    D60R2 = Attenuator2_16dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_8dB), ResourceType = typeof(Properties.Resources))]
    D30R2 = Attenuator2_8dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_4dB), ResourceType = typeof(Properties.Resources))]
    D15R2 = Attenuator2_4dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_2dB), ResourceType = typeof(Properties.Resources))]
    D7p5R2 = Attenuator2_2dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_1dB), ResourceType = typeof(Properties.Resources))]
    D3p75R2 = Attenuator2_1dB,
    [Display(Name = nameof(Properties.Resources.Attenuator2_0P5dB), ResourceType = typeof(Properties.Resources))]
    D1p86R2 = Attenuator2_0P5dB
}
