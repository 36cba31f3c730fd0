/*
 * Maps a device's calibration memory onto typed properties, and each scalar sits at a fixed
 * address. Getters read the raw value through the base class's byte or double helpers and multiply
 * by a step constant. Setters divide by that constant, write the result, and raise a
 * property-changed notification only when the decoded value differs from the new one. Table data
 * lives in memory collections that the constructor creates over fixed address ranges, each given
 * this mapping. Initialize later fills each table with its frequency axis or attenuator list, so
 * the frequency lists must be assigned between construction and that call.
 */
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseCalibrator.MemoryMapping;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Enumerations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeLor.Bode100.Calibrator.MemoryMapping;

/// <summary>
/// Base mapping of calibration memory shared by hardware revisions; each property reads or writes
/// raw bytes at a fixed address and scales them by an LSB constant.
/// </summary>
internal class Bode100MemoryMappingBase : MemoryMappingBase
{
    /// <summary>
    /// Backing fields for the frequency lists and table collections. Their properties raise a
    /// change notification only when a different object is assigned.
    /// </summary>
    private List<double> _afChannelCalibrationFrequencies;
    private List<double> _rfChannelCalibrationFrequencies;
    private ReflectionFactorMemoryCollection<double> _reflectionOpenDeviations;
    private ReflectionFactorMemoryCollection<double> _reflectionShortDeviations;
    private ReflectionFactorMemoryCollection<double> _reflectionLoadDeviations;
    private GainMemoryCollection<double> _afGainDeviationsCh1;
    private GainMemoryCollection<double> _afGainDeviationsCh2;
    private GainMemoryCollection<double> _rfGainDeviationsCh1;
    private GainMemoryCollection<double> _rfGainDeviationsCh2;

    /// <summary>
    /// Protected, so only subclasses can create a mapping. By the time a subclass constructor body
    /// runs, every table below already exists over its address range.
    /// </summary>
    protected Bode100MemoryMappingBase(IEngine engine)
        : base(engine)
    {
        // Each collection is given a start and end address in the calibration memory; these ranges
        // must not overlap, or one table would overwrite another.
        InputAttenuatorDeviationsCh1 = new GainPhaseMemoryCollection<double>(this, 96, 224);
        // Channel 2 starts at 240, sixteen addresses after channel 1 ends at 224, and spans the
        // same 128 addresses.
        InputAttenuatorDeviationsCh2 = new GainPhaseMemoryCollection<double>(this, 240, 368);
        GainPhaseCorrectionValues = new GainPhaseMemoryCollection<double>(this, 436, 476);
        // The internal table (388 to 428) comes before the correction table (436 to 476). The
        // scalar pairs at 384/386 and 432/434 sit just ahead of each table.
        GainPhaseInternalCorrectionValues =
            new GainPhaseMemoryCollection<double>(this, 388, 428);
        // This table is keyed by Attenuator values rather than frequencies. Initialize fills it
        // with the eight attenuators in a fixed order.
        AttenuatorDeviations = new GainPhaseMemoryCollection<Attenuator>(this, 64, 92);
        // Each AF range spans two addresses, while each RF range spans 76.
        AfGainDeviationsCh1 = new GainMemoryCollection<double>(this, 672, 674);
        AfGainDeviationsCh2 = new GainMemoryCollection<double>(this, 676, 678);
        RfGainDeviationsCh1 = new GainMemoryCollection<double>(this, 688, 764);
        RfGainDeviationsCh2 = new GainMemoryCollection<double>(this, 768, 844);
        // Open, short and load tables are spaced 64 addresses apart (480, 544, 608). Each one's
        // delay scalar sits four addresses past its end.
        ReflectionOpenDeviations = new ReflectionFactorMemoryCollection<double>(this, 480, 520);
        ReflectionShortDeviations = new ReflectionFactorMemoryCollection<double>(this, 544, 584);
        ReflectionLoadDeviations = new ReflectionFactorMemoryCollection<double>(this, 608, 648);
    }

    /// <summary>
    /// Collections must be created before Fill runs, and the frequency lists must be set before
    /// Initialize, since Fill reads them here.
    /// </summary>
    public override void Initialize()
    {
        // Both input attenuator channels take the same frequency list, so entry n of either table
        // belongs to the same frequency.
        InputAttenuatorDeviationsCh1.Fill(InputAttenuatorCalibrationFrequencies);
        InputAttenuatorDeviationsCh2.Fill(InputAttenuatorCalibrationFrequencies);
        // The first gain/phase calibration frequency is skipped, so the table holds one entry
        // fewer than the frequency list.
        GainPhaseCorrectionValues.Fill(GainPhaseCalibrationFrequencies.Skip(1));
        GainPhaseInternalCorrectionValues.Fill(GainPhaseCalibrationFrequencies.Skip(1));
        // The order of this list fixes which receiver attenuator each memory slot belongs to; it
        // is the order in which the device calibration reads them.
        var attenuators = new List<Attenuator>
        {
            Attenuator.Channel1RFAttenuator1, Attenuator.Channel1RFAttenuator2, Attenuator.Channel2RFAttenuator1,
            Attenuator.Channel2RFAttenuator2, Attenuator.Channel1AFAttenuator1, Attenuator.Channel1AFAttenuator2,
            Attenuator.Channel2AFAttenuator1, Attenuator.Channel2AFAttenuator2
        };

        // Adding, removing or reordering attenuators here changes which stored value each
        // attenuator reads.
        AttenuatorDeviations.Fill(attenuators);
        // As with gain/phase, the first AF and RF frequency has no stored gain deviation entry.
        AfGainDeviationsCh1.Fill(AfChannelCalibrationFrequencies.Skip(1));
        AfGainDeviationsCh2.Fill(AfChannelCalibrationFrequencies.Skip(1));
        RfGainDeviationsCh1.Fill(RfChannelCalibrationFrequencies.Skip(1));
        RfGainDeviationsCh2.Fill(RfChannelCalibrationFrequencies.Skip(1));
        // Reflection tables use every impedance frequency, with none skipped.
        ReflectionOpenDeviations.Fill(ImpedanceCalibrationFrequencies);
        ReflectionShortDeviations.Fill(ImpedanceCalibrationFrequencies);
        ReflectionLoadDeviations.Fill(ImpedanceCalibrationFrequencies);
    }

    /// <summary>
    /// The guard uses object.Equals, which for List&lt;double&gt; compares references. Assigning a
    /// new list with the same contents still notifies, while changing the current list in place
    /// notifies nothing.
    /// </summary>
    public List<double> AfChannelCalibrationFrequencies
    {
        get => _afChannelCalibrationFrequencies;
        set
        {
            if (Equals(_afChannelCalibrationFrequencies, value))
            {
                return;
            }

            _afChannelCalibrationFrequencies = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Same reference-based guard as the AF list. Skip(1) in Initialize drops its first entry.
    /// </summary>
    public List<double> RfChannelCalibrationFrequencies
    {
        get => _rfChannelCalibrationFrequencies;
        set
        {
            if (Equals(_rfChannelCalibrationFrequencies, value))
            {
                return;
            }

            _rfChannelCalibrationFrequencies = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Assigning a new collection replaces the one built in the constructor. The replacement is
    /// filled only when Initialize runs again.
    /// </summary>
    public ReflectionFactorMemoryCollection<double> ReflectionOpenDeviations
    {
        get => _reflectionOpenDeviations;
        set
        {
            if (Equals(_reflectionOpenDeviations, value))
            {
                return;
            }

            _reflectionOpenDeviations = value;
            OnPropertyChanged();
        }
    }

    public ReflectionFactorMemoryCollection<double> ReflectionShortDeviations
    {
        get => _reflectionShortDeviations;
        set
        {
            if (Equals(_reflectionShortDeviations, value))
            {
                return;
            }

            _reflectionShortDeviations = value;
            OnPropertyChanged();
        }
    }

    public ReflectionFactorMemoryCollection<double> ReflectionLoadDeviations
    {
        get => _reflectionLoadDeviations;
        set
        {
            if (Equals(_reflectionLoadDeviations, value))
            {
                return;
            }

            _reflectionLoadDeviations = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Same reference-based guard as the other collection properties. Replacing it after Initialize
    /// leaves the new collection unfilled until Initialize is called again.
    /// </summary>
    public GainMemoryCollection<double> AfGainDeviationsCh1
    {
        get => _afGainDeviationsCh1;
        set
        {
            if (Equals(_afGainDeviationsCh1, value))
            {
                return;
            }

            _afGainDeviationsCh1 = value;
            OnPropertyChanged();
        }
    }

    public GainMemoryCollection<double> AfGainDeviationsCh2
    {
        get => _afGainDeviationsCh2;
        set
        {
            if (Equals(_afGainDeviationsCh2, value))
            {
                return;
            }

            _afGainDeviationsCh2 = value;
            OnPropertyChanged();
        }
    }

    public GainMemoryCollection<double> RfGainDeviationsCh1
    {
        get => _rfGainDeviationsCh1;
        set
        {
            if (Equals(_rfGainDeviationsCh1, value))
            {
                return;
            }

            _rfGainDeviationsCh1 = value;
            OnPropertyChanged();
        }
    }

    public GainMemoryCollection<double> RfGainDeviationsCh2
    {
        get => _rfGainDeviationsCh2;
        set
        {
            if (Equals(_rfGainDeviationsCh2, value))
            {
                return;
            }

            _rfGainDeviationsCh2 = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Read-only here; the R1 mapping overrides this to add a setter.
    /// </summary>
    public override uint DeviceRevision
    {
        // Address 10, read unsigned and unscaled. Because the setter's guard calls this getter,
        // every assignment reads memory before it writes.
        get => ReadByte(10);
        set
        {
            if (DeviceRevision == value)
            {
                return;
            }

            // The false flag matches the unsigned ReadByte in the getter. Signed properties pass
            // true and read with ReadSByte, and the two must stay paired or negative values come
            // back wrong.
            WriteByte(10, value, false);
            OnPropertyChanged();
        }
    }

    public override uint DeviceOption
    {
        // Address 11, next to the revision, with the same unsigned, unscaled layout.
        get => ReadByte(11);
        set
        {
            if (DeviceOption == value)
            {
                return;
            }

            WriteByte(11, value, false);
            OnPropertyChanged();
        }
    }

    public override string DeviceSerialNumber
    {
        // Device serial starts at 13 and board serial at 20. Note that WriteSerialNumber takes the
        // value first and the address second, the reverse of WriteByte.
        get => ReadSerialNumber(13);
        set
        {
            if (DeviceSerialNumber == value)
            {
                return;
            }

            WriteSerialNumber(value, 13);
            OnPropertyChanged();
        }
    }

    public override string BoardSerialNumber
    {
        get => ReadSerialNumber(20);
        set
        {
            if (BoardSerialNumber == value)
            {
                return;
            }

            WriteSerialNumber(value, 20);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// One raw unit is 0.1, so a stored 5 reads as 0.5. The literal matches FrequencyMinLsb.
    /// </summary>
    public override double FrequencyMin
    {
        // Setting 0.5 writes 0.5 / 0.1 = 5 to address 27.
        get => ReadByte(27) * 0.1;
        set
        {
            if (FrequencyMin == value)
            {
                return;
            }

            WriteByte(27, value / FrequencyMinLsb, false);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// One raw unit is 1e6, so a stored 40 reads as 40,000,000.
    /// </summary>
    public override double FrequencyMax
    {
        // Setting 40,000,000 writes 40 to address 28.
        get => ReadByte(28) * FrequencyMaxLsb;
        set
        {
            if (FrequencyMax == value)
            {
                return;
            }

            WriteByte(28, value / FrequencyMaxLsb, false);
            OnPropertyChanged();
        }
    }

    public override double QuartzFrequency
    {
        // Unlike FrequencyMin and FrequencyMax, this value is stored unscaled, so the raw value at
        // 31 is the value itself.
        get => ReadByte(31);
        set
        {
            if (QuartzFrequency == value)
            {
                return;
            }

            WriteByte(31, value, false);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Signed byte, so the value ranges from -128 to 127 with no scaling.
    /// </summary>
    public override double ClockDeviation
    {
        // The setter passes true so that negative deviations round-trip through the signed read.
        get => ReadSByte(32);
        set
        {
            if (ClockDeviation == value)
            {
                return;
            }

            WriteByte(32, value, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Signed byte in steps of 0.01, so a stored -12 reads as -0.12.
    /// </summary>
    public override double SourceAttenuatorDeviation5dB
    {
        // The 5, 10 and 20 dB deviations sit at 35, 36 and 37, and all share the 0.01 step.
        get => ReadSByte(35) * SourceAttenuatorDeviationLsb;
        set
        {
            if (SourceAttenuatorDeviation5dB == value)
            {
                return;
            }

            WriteByte(35, value / SourceAttenuatorDeviationLsb, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Address 36, read signed, so a stored -7 reads as -0.07.
    /// </summary>
    public override double SourceAttenuatorDeviation10dB
    {
        get => ReadSByte(36) * SourceAttenuatorDeviationLsb;
        set
        {
            if (SourceAttenuatorDeviation10dB == value)
            {
                return;
            }

            WriteByte(36, value / SourceAttenuatorDeviationLsb, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Address 37, the last of the three source attenuator bytes.
    /// </summary>
    public override double SourceAttenuatorDeviation20dB
    {
        get => ReadSByte(37) * SourceAttenuatorDeviationLsb;
        set
        {
            if (SourceAttenuatorDeviation20dB == value)
            {
                return;
            }

            WriteByte(37, value / SourceAttenuatorDeviationLsb, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Steps of 0.02, so a stored 25 reads as 0.5.
    /// </summary>
    public override double SourcePowerDeviation
    {
        // Signed, so a stored -10 reads as -0.2.
        get => ReadSByte(40) * PowerDeviationLsb;
        set
        {
            if (SourcePowerDeviation == value)
            {
                return;
            }

            WriteByte(40, value / PowerDeviationLsb, true);
            OnPropertyChanged();
        }
    }

    public override double PowerMin
    {
        // Signed and unscaled, so a stored -30 reads as -30. PowerMin (29) and PowerMax (30) sit
        // between FrequencyMax (28) and QuartzFrequency (31).
        get => ReadSByte(29);
        set
        {
            if (PowerMin == value)
            {
                return;
            }

            WriteByte(29, value, true);
            OnPropertyChanged();
        }
    }

    public override double PowerMax
    {
        // Address 30, signed and unscaled like PowerMin.
        get => ReadSByte(30);
        set
        {
            if (PowerMax == value)
            {
                return;
            }

            WriteByte(30, value, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Steps of 0.001, so a stored -7 reads as -0.007. The setter divides by the LSB before writing
    /// to the signed byte.
    /// </summary>
    public double ReferenceVoltageDeviation
    {
        // Declared here rather than overriding a base member, so it is reachable only through this
        // type or its subclasses. Its address, 34, lies between ClockDeviation (32) and the source
        // attenuator bytes (35).
        get => ReadSByte(34) * ReferenceVoltageDeviationLsb;
        set
        {
            if (ReferenceVoltageDeviation == value)
            {
                return;
            }

            WriteByte(34, value / ReferenceVoltageDeviationLsb, true);
            OnPropertyChanged();
        }
    }

    public override double DdsReferenceDeviation
    {
        // Address 38 with a 0.1 step, so a stored -3 reads as -0.3.
        get => ReadSByte(38) * DdsRefVoltageDeviationLsb;
        set
        {
            if (DdsReferenceDeviation == value)
            {
                return;
            }

            WriteByte(38, value / DdsRefVoltageDeviationLsb, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Only the R1 mapping stores an ADC clock deviation; on this base class the property throws.
    /// </summary>
    public override double AdcClockDeviation
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }
    public double ACInputTimeDeviationCh1
    {
        get => ReadSByte(42) * ACInputTimeDeviationLsb;
        set
        {
            if (ACInputTimeDeviationCh1 == value)
            {
                return;
            }

            // Rounded half away from zero before writing, so 0.3 / 0.2 = 1.5 becomes 2 and -0.3
            // becomes -2.
            var lsb = Math.Round(value / ACInputTimeDeviationLsb, MidpointRounding.AwayFromZero);

            WriteByte(42, lsb, true);
            OnPropertyChanged();
        }
    }

    public double ACInputTimeDeviationCh2
    {
        // Address 43, with the same 0.2 step and rounding as channel 1, so a stored -3 reads as
        // -0.6.
        get => ReadSByte(43) * ACInputTimeDeviationLsb;
        set
        {
            if (ACInputTimeDeviationCh2 == value)
            {
                return;
            }

            var lsb = Math.Round(value / ACInputTimeDeviationLsb, MidpointRounding.AwayFromZero);

            WriteByte(43, lsb, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// These are read as unsigned and cast to uint, while the offsets below are read as signed.
    /// </summary>
    public override uint OverloadChannel1Adc
    {
        // The channel 1 and channel 2 fields run from 48 to 58 in steps of two addresses. The cast
        // to uint drops any fractional part of the value read.
        get => (uint)ReadDouble(48, false);
        set
        {
            if (OverloadChannel1Adc == value)
            {
                return;
            }

            // The uint is widened to double and written with the unsigned flag, matching the
            // getter's read.
            WriteDouble(48, value, false);
            OnPropertyChanged();
        }
    }

    public override uint OverloadChannel1AnalogueMultiplier
    {
        get => (uint)ReadDouble(50, false);
        set
        {
            if (OverloadChannel1AnalogueMultiplier == value)
            {
                return;
            }

            WriteDouble(50, value, false);
            OnPropertyChanged();
        }
    }

    public override double OffsetChannel1
    {
        // Signed and unscaled, so a negative offset reads back negative as written.
        get => ReadDouble(52, true);
        set
        {
            if (OffsetChannel1 == value)
            {
                return;
            }

            WriteDouble(52, value, true);
            OnPropertyChanged();
        }
    }

    public override uint OverloadChannel2Adc
    {
        // The channel 2 block (54, 56, 58) mirrors channel 1 (48, 50, 52) in the same order: ADC
        // overload, multiplier overload, offset.
        get => (uint)ReadDouble(54, false);
        set
        {
            if (OverloadChannel2Adc == value)
            {
                return;
            }

            WriteDouble(54, value, false);
            OnPropertyChanged();
        }
    }

    public override uint OverloadChannel2AnalogueMultiplier
    {
        get => (uint)ReadDouble(56, false);
        set
        {
            if (OverloadChannel2AnalogueMultiplier == value)
            {
                return;
            }

            WriteDouble(56, value, false);
            OnPropertyChanged();
        }
    }

    public override double OffsetChannel2
    {
        // Address 58, signed and unscaled like the channel 1 offset.
        get => ReadDouble(58, true);
        set
        {
            if (OffsetChannel2 == value)
            {
                return;
            }

            WriteDouble(58, value, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Stored in picosecond units, so a raw 150 reads as 150e-12.
    /// </summary>
    public double GainCorrectionInternalDelay
    {
        // The delay at 384 and the value at 386 sit just before the internal table at 388. Setting
        // 150e-12 writes 150e-12 / 1e-12, about 150.
        get => ReadDouble(384, true) * GainCorrectionDelayLsb;
        set
        {
            if (GainCorrectionInternalDelay == value)
            {
                return;
            }

            WriteDouble(384, value / GainCorrectionDelayLsb, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Scaled by the phase LSB (0.001), whereas GainCorrectionAtZero uses the gain LSB.
    /// </summary>
    public double GainCorrectionInternalAtZero
    {
        get => ReadDouble(386, true) * PhaseDeviationLsb;
        set
        {
            if (GainCorrectionInternalAtZero == value)
            {
                return;
            }

            WriteDouble(386, value / PhaseDeviationLsb, true);
            OnPropertyChanged();
        }
    }

    public double GainCorrectionDelay
    {
        // The pair at 432/434 sits right before the correction table at 436, mirroring the
        // internal pair at 384/386.
        get => ReadDouble(432, true) * GainCorrectionDelayLsb;
        set
        {
            if (GainCorrectionDelay == value)
            {
                return;
            }

            WriteDouble(432, value / GainCorrectionDelayLsb, true);
            OnPropertyChanged();
        }
    }
    public double GainCorrectionAtZero
    {
        // GainDeviationLsb and PhaseDeviationLsb are both 0.001, so a raw 250 reads as 0.25 here
        // and at 386 alike.
        get => ReadDouble(434, true) * GainDeviationLsb;
        set
        {
            if (GainCorrectionAtZero == value)
            {
                return;
            }

            WriteDouble(434, value / GainDeviationLsb, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The three reflection delays sit just after their tables: open at 524, short at 588, load at
    /// 652, each in steps of 1e-12.
    /// </summary>
    public double ReflectionOpenTau
    {
        // Signed, so a negative delay round-trips: a raw -20 reads as -20e-12.
        get => ReadDouble(524, true) * ReflectionFactorDelayLsb;
        set
        {
            if (ReflectionOpenTau == value)
            {
                return;
            }

            WriteDouble(524, value / ReflectionFactorDelayLsb, true);
            OnPropertyChanged();
        }
    }

    public double ReflectionShortTau
    {
        // Address 588 sits four past the short table's end at 584, and uses the same 1e-12 step.
        get => ReadDouble(588, true) * ReflectionFactorDelayLsb;
        set
        {
            if (ReflectionShortTau == value)
            {
                return;
            }

            WriteDouble(588, value / ReflectionFactorDelayLsb, true);
            OnPropertyChanged();
        }
    }

    public double ReflectionLoadTau
    {
        // Address 652 sits four past the load table's end at 648.
        get => ReadDouble(652, true) * ReflectionFactorDelayLsb;
        set
        {
            if (ReflectionLoadTau == value)
            {
                return;
            }

            WriteDouble(652, value / ReflectionFactorDelayLsb, true);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Each constant is the value of one raw step: getters multiply by it and setters divide by it.
    /// Changing one rescales every value already in device memory. FrequencyMinLsb is used only by
    /// its setter, because the getter multiplies by a literal. This constant is internal and the
    /// rest are protected.
    /// </summary>
    internal const double ReferenceVoltageDeviationLsb = 0.001;
    protected const double FrequencyMinLsb = 0.1;
    protected const double FrequencyMaxLsb = 1e+06;
    protected const double SourceAttenuatorDeviationLsb = 0.01;
    protected const double DdsRefVoltageDeviationLsb = 0.1;
    protected const double PowerDeviationLsb = 0.02;
    protected const double GainDeviationLsb = 0.001;
    protected const double PhaseDeviationLsb = 0.001;
    protected const double GainCorrectionDelayLsb = 1e-12;
    protected const double ReflectionFactorDelayLsb = 1e-12;

    /// <summary>
    /// Steps of 0.2, so a stored 5 reads as 1.0.
    /// </summary>
    private const double ACInputTimeDeviationLsb = 0.2;

}
