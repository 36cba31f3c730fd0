/*
 * Maps the analyzer's calibration flash onto typed properties, with each scalar at a fixed
 * address. A value is stored either raw or divided by a per-field LSB constant, and is read back
 * by multiplying by that LSB. Setters scale the value, first compare it against what flash
 * currently reads, and raise PropertyChanged only after a write. Tables of input-attenuator,
 * gain/phase and receiver-attenuator deviations live in GainPhaseMemoryCollection instances
 * created in the constructor, and Initialize supplies their keys. Fields not held by this board
 * throw NotSupportedException.
 */
#nullable enable

using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseCalibrator.MemoryMapping;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Enumerations;
using System;
using System.Collections.Generic;

namespace SolbeLor.FRAnalyzer.Calibrator.MemoryMapping;

internal sealed class FRAnalyzerMemoryMapping : MemoryMappingBase
{
    /// <summary>
    /// LSB constants follow the rule physical value = raw × LSB; with FrequencyMaxLsb, for
    /// instance, 100 MHz is stored as 100.
    /// </summary>
    private const double FrequencyMinLsb = 0.1;
    private const double FrequencyMaxLsb = 1e6;
    private const double VoltageMaxLsb = 0.1;
    private const double VoltageMinLsb = 0.001;
    private const double SourceAttenuatorDeviationLsb = 0.01;
    private const double DdsRefVoltageDeviationLsb = 0.1;
    private const double PowerDeviationLsb = 0.02;

    public FRAnalyzerMemoryMapping(IEngine engine) : base(engine)
    {
        // Each collection reads and writes through this mapping within the address pair it is
        // given; its keys are filled in later by Initialize.
        InputAttenuatorDeviationsCh1 = new GainPhaseMemoryCollection<double>(this, 80, 192);
        InputAttenuatorDeviationsCh2 = new GainPhaseMemoryCollection<double>(this, 208, 320);
        GainPhaseCorrectionValues = new GainPhaseMemoryCollection<double>(this, 336, 480);
        AttenuatorDeviations = new GainPhaseMemoryCollection<Attenuator>(this, 48, 76);
    }

    public override void Initialize()
    {
        // Both input channels use the same calibration frequency list, so their tables line up
        // entry by entry.
        InputAttenuatorDeviationsCh1.Fill(InputAttenuatorCalibrationFrequencies);
        InputAttenuatorDeviationsCh2.Fill(InputAttenuatorCalibrationFrequencies);
        GainPhaseCorrectionValues.Fill(GainPhaseCalibrationFrequencies);
        // The order of this list fixes the flash slot of each receiver attenuator; it is the
        // order in which the device calibration reads them.
        var lAttenuatorValues = new List<Attenuator>
        {
            Attenuator.Channel1RFAttenuator1, Attenuator.Channel1RFAttenuator2, Attenuator.Channel2RFAttenuator1,
            Attenuator.Channel2RFAttenuator2, Attenuator.Channel1AFAttenuator1, Attenuator.Channel1AFAttenuator2,
            Attenuator.Channel2AFAttenuator1, Attenuator.Channel2AFAttenuator2
        };
        AttenuatorDeviations.Fill(lAttenuatorValues);
    }

    #region overrides of MemoryMappingBase

    /// <inheritdoc />
    public override uint DeviceRevision
    {
        // Unsigned byte fields pass false as the last WriteByte argument, while the signed
        // deviation fields pass true and are read back with ReadSByte.
        get => ReadByte(1);
        set
        {
            // The guard compares against the value read back from flash, so setting an unchanged
            // value neither writes nor raises PropertyChanged.
            if (DeviceRevision == value) return;
            WriteByte(1, value, false);
            OnPropertyChanged(nameof(DeviceRevision));
        }
    }

    /// <inheritdoc />
    public override uint DeviceOption
    {
        get => ReadByte(2);
        set
        {
            if (DeviceOption == value) return;
            WriteByte(2, value, false);
            OnPropertyChanged(nameof(DeviceOption));
        }
    }

    /// <inheritdoc />
    public override string? DeviceSerialNumber
    {
        // The device serial starts at address 3 and the board serial at 10, which leaves seven
        // addresses for the device serial.
        get => ReadSerialNumber(3);
        set
        {
            if (DeviceSerialNumber == value) return;
            WriteSerialNumber(value!, 3);
            OnPropertyChanged(nameof(DeviceSerialNumber));
        }
    }

    /// <inheritdoc />
    public override string? BoardSerialNumber
    {
        get => ReadSerialNumber(10);
        set
        {
            if (BoardSerialNumber == value) return;
            WriteSerialNumber(value!, 10);
            OnPropertyChanged(nameof(BoardSerialNumber));
        }
    }

    /// <inheritdoc />
    public override double FrequencyMin
    {
        // Stored in 0.1 steps, so raw 5 reads back as 0.5.
        get => ReadByte(17) * FrequencyMinLsb;
        set
        {
            if (FrequencyMin == value) return;
            // The value is divided by the LSB before writing, so 0.5 is written as 5.
            WriteByte(17, value / FrequencyMinLsb, false);
            OnPropertyChanged(nameof(FrequencyMin));
        }
    }

    /// <inheritdoc />
    public override double FrequencyMax
    {
        get => ReadByte(18) * FrequencyMaxLsb;
        set
        {
            if (FrequencyMax == value) return;
            WriteByte(18, value / FrequencyMaxLsb, false);
            OnPropertyChanged(nameof(FrequencyMax));
        }
    }

    /// <inheritdoc />
    public override double QuartzFrequency
    {
        // Not held in this board's flash.
        get => throw new NotSupportedException();
        set
        {
            // Reading QuartzFrequency in the guard already throws, so the setter fails there and
            // never reaches its own throw.
            if (QuartzFrequency == value) return;
            throw new NotSupportedException();
        }
    }

    /// <inheritdoc />
    public override double ClockDeviation
    {
        // Stored without scaling, so one raw step is one unit.
        get => ReadSByte(22);
        set
        {
            if (ClockDeviation == value) return;
            WriteByte(22, value, true);
            OnPropertyChanged(nameof(ClockDeviation));
        }
    }

    /// <inheritdoc />
    public override double SourceAttenuatorDeviation5dB
    {
        get => ReadSByte(23) * SourceAttenuatorDeviationLsb;
        set
        {
            if (SourceAttenuatorDeviation5dB == value) return;
            // Signed, in 0.01 steps: -0.25 is written as -25 and reads back as -0.25.
            WriteByte(23, value / SourceAttenuatorDeviationLsb, true);
            OnPropertyChanged(nameof(SourceAttenuatorDeviation5dB));
        }
    }

    /// <inheritdoc />
    public override double SourceAttenuatorDeviation10dB
    {
        get => ReadSByte(24) * SourceAttenuatorDeviationLsb;
        set
        {
            if (SourceAttenuatorDeviation10dB == value) return;
            WriteByte(24, value / SourceAttenuatorDeviationLsb, true);
            OnPropertyChanged(nameof(SourceAttenuatorDeviation10dB));
        }
    }

    /// <inheritdoc />
    public override double SourceAttenuatorDeviation20dB
    {
        get => ReadSByte(25) * SourceAttenuatorDeviationLsb;
        set
        {
            if (SourceAttenuatorDeviation20dB == value) return;
            WriteByte(25, value / SourceAttenuatorDeviationLsb, true);
            OnPropertyChanged(nameof(SourceAttenuatorDeviation20dB));
        }
    }

    /// <inheritdoc />
    public override double SourcePowerDeviation
    {
        // Uses 0.02 steps, so raw 10 reads back as 0.2.
        get => ReadSByte(27) * PowerDeviationLsb;
        set
        {
            if (SourcePowerDeviation == value) return;
            WriteByte(27, value / PowerDeviationLsb, true);
            OnPropertyChanged(nameof(SourcePowerDeviation));
        }
    }

    /// <inheritdoc />
    public override double PowerMin
    {
        get => throw new NotSupportedException();
        set
        {
            if (PowerMin == value) return;
            throw new NotSupportedException();
        }
    }

    /// <inheritdoc />
    public override double PowerMax
    {
        get => throw new NotSupportedException();
        set
        {
            if (PowerMax == value) return;
            throw new NotSupportedException();
        }
    }

    /// <inheritdoc />
    public override double VoltageMin
    {
        // VoltageMin uses 0.001 steps and VoltageMax 0.1 steps, so raw 50 means 0.05 here but 5.0
        // at address 20.
        get => ReadByte(19) * VoltageMinLsb;
        set
        {
            if (VoltageMin == value) return;
            WriteByte(19, value / VoltageMinLsb, false);
            OnPropertyChanged(nameof(VoltageMin));
        }
    }

    /// <inheritdoc />
    public override double VoltageMax
    {
        get => ReadByte(20) * VoltageMaxLsb;
        set
        {
            if (VoltageMax == value) return;
            WriteByte(20, value / VoltageMaxLsb, false);
            OnPropertyChanged(nameof(VoltageMax));
        }
    }

    /// <inheritdoc />
    public override double DdsReferenceDeviation
    {
        get => ReadSByte(26) * DdsRefVoltageDeviationLsb;
        set
        {
            if (DdsReferenceDeviation == value) return;
            WriteByte(26, value / DdsRefVoltageDeviationLsb, true);
            OnPropertyChanged(nameof(DdsReferenceDeviation));
        }
    }

    /// <inheritdoc />
    public override uint OverloadChannel1Adc
    {
        // Overload values are read with ReadDouble and cast to uint, which drops any fractional
        // part; the setter's equality check then compares against that truncated value.
        get => (uint)ReadDouble(32);
        set
        {
            if (OverloadChannel1Adc == value) return;
            WriteDouble(32, value);
            OnPropertyChanged(nameof(OverloadChannel1Adc));
        }
    }

    /// <inheritdoc />
    public override uint OverloadChannel1AnalogueMultiplier
    {
        get => (uint)ReadDouble(34);
        set
        {
            if (OverloadChannel1AnalogueMultiplier == value) return;
            WriteDouble(34, value);
            OnPropertyChanged(nameof(OverloadChannel1AnalogueMultiplier));
        }
    }

    /// <inheritdoc />
    public override double OffsetChannel1
    {
        // Offsets pass the same true flag to ReadDouble and WriteDouble that the signed byte
        // fields use, unlike the overload fields.
        get => ReadDouble(36, true);
        set
        {
            if (OffsetChannel1 == value) return;
            WriteDouble(36, value, true);
            OnPropertyChanged(nameof(OffsetChannel1));
        }
    }

    /// <inheritdoc />
    public override uint OverloadChannel2Adc
    {
        get => (uint)ReadDouble(38);
        set
        {
            if (OverloadChannel2Adc == value) return;
            WriteDouble(38, value);
            OnPropertyChanged(nameof(OverloadChannel2Adc));
        }
    }

    /// <inheritdoc />
    public override uint OverloadChannel2AnalogueMultiplier
    {
        get => (uint)ReadDouble(40);
        set
        {
            if (OverloadChannel2AnalogueMultiplier == value) return;
            WriteDouble(40, value);
            OnPropertyChanged(nameof(OverloadChannel2AnalogueMultiplier));
        }
    }

    /// <inheritdoc />
    public override double OffsetChannel2
    {
        get => ReadDouble(42, true);
        set
        {
            if (OffsetChannel2 == value) return;
            WriteDouble(42, value, true);
            OnPropertyChanged(nameof(OffsetChannel2));
        }
    }

    /// <inheritdoc />
    public override double AdcClockDeviation
    {
        // Both accessors throw, and the setter does so already during its guard read.
        get => throw new NotSupportedException();
        set
        {
            if (AdcClockDeviation == value) return;
            throw new NotSupportedException();
        }
    }

    #endregion
}
