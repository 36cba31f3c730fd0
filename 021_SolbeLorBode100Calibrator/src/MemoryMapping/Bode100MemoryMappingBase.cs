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
    private List<double> _afChannelCalibrationFrequencies;
    private List<double> _rfChannelCalibrationFrequencies;
    private ReflectionFactorMemoryCollection<double> _reflectionOpenDeviations;
    private ReflectionFactorMemoryCollection<double> _reflectionShortDeviations;
    private ReflectionFactorMemoryCollection<double> _reflectionLoadDeviations;
    private GainMemoryCollection<double> _afGainDeviationsCh1;
    private GainMemoryCollection<double> _afGainDeviationsCh2;
    private GainMemoryCollection<double> _rfGainDeviationsCh1;
    private GainMemoryCollection<double> _rfGainDeviationsCh2;

    protected Bode100MemoryMappingBase(IEngine engine)
        : base(engine)
    {
        // Each collection is given a start and end address in the calibration memory; these ranges
        // must not overlap, or one table would overwrite another.
        InputAttenuatorDeviationsCh1 = new GainPhaseMemoryCollection<double>(this, 96, 224);
        InputAttenuatorDeviationsCh2 = new GainPhaseMemoryCollection<double>(this, 240, 368);
        GainPhaseCorrectionValues = new GainPhaseMemoryCollection<double>(this, 436, 476);
        GainPhaseInternalCorrectionValues =
            new GainPhaseMemoryCollection<double>(this, 388, 428);
        AttenuatorDeviations = new GainPhaseMemoryCollection<Attenuator>(this, 64, 92);
        AfGainDeviationsCh1 = new GainMemoryCollection<double>(this, 672, 674);
        AfGainDeviationsCh2 = new GainMemoryCollection<double>(this, 676, 678);
        RfGainDeviationsCh1 = new GainMemoryCollection<double>(this, 688, 764);
        RfGainDeviationsCh2 = new GainMemoryCollection<double>(this, 768, 844);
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
        InputAttenuatorDeviationsCh1.Fill(InputAttenuatorCalibrationFrequencies);
        InputAttenuatorDeviationsCh2.Fill(InputAttenuatorCalibrationFrequencies);
        // The first gain/phase calibration frequency is skipped, so the table holds one entry
        // fewer than the frequency list.
        GainPhaseCorrectionValues.Fill(GainPhaseCalibrationFrequencies.Skip(1));
        GainPhaseInternalCorrectionValues.Fill(GainPhaseCalibrationFrequencies.Skip(1));
        // The order of this list fixes which attenuator each memory slot belongs to; reordering it
        // would pair stored deviations with the wrong attenuator.
        var attenuators = new List<Attenuator>
        {
            Attenuator.Attenuator5dB,
            Attenuator.Attenuator10dB,
            Attenuator.Attenuator20dB,
            Attenuator.Attenuator25dBOrFresnel,
            Attenuator.Attenuator15dB,
            Attenuator.Attenuator20dBOrFresnel,
            Attenuator.Attenuator30dB,
            Attenuator.Attenuator35dB
        };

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
    public override uint DeviceRevision => ReadByte(10);

    public override uint DeviceOption => ReadByte(11);

    public override string DeviceSerialNumber => ReadSerialNumber(13);

    public override string BoardSerialNumber => ReadSerialNumber(20);

    /// <summary>
    /// One raw unit is 0.1, so a stored 5 reads as 0.5. The literal matches FrequencyMinLsb.
    /// </summary>
    public override double FrequencyMin => ReadByte(27) * 0.1;

    /// <summary>
    /// One raw unit is 1e6, so a stored 40 reads as 40,000,000.
    /// </summary>
    public override double FrequencyMax => ReadByte(28) * FrequencyMaxLsb;

    public override double QuartzFrequency => ReadByte(31);

    /// <summary>
    /// Signed byte, so the value ranges from -128 to 127 with no scaling.
    /// </summary>
    public override double ClockDeviation => ReadSByte(32);

    /// <summary>
    /// Signed byte in steps of 0.01, so a stored -12 reads as -0.12.
    /// </summary>
    public override double SourceAttenuatorDeviation5dB =>
        ReadSByte(35) * SourceAttenuatorDeviationLsb;

    public override double SourceAttenuatorDeviation10dB =>
        ReadSByte(36) * SourceAttenuatorDeviationLsb;

    public override double SourceAttenuatorDeviation20dB =>
        ReadSByte(37) * SourceAttenuatorDeviationLsb;

    /// <summary>
    /// Steps of 0.02, so a stored 25 reads as 0.5.
    /// </summary>
    public override double SourcePowerDeviation => ReadSByte(40) * PowerDeviationLsb;

    public override double PowerMin => ReadSByte(29);

    public override double PowerMax => ReadSByte(30);

    /// <summary>
    /// Steps of 0.001, so a stored -7 reads as -0.007. The setter divides by the LSB before writing
    /// to the signed byte.
    /// </summary>
    public double ReferenceVoltageDeviation
    {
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

    public override double DdsReferenceDeviation => ReadSByte(38) * DdsRefVoltageDeviationLsb;

    /// <summary>
    /// Only the R1 mapping stores an ADC clock deviation; on this base class the property throws.
    /// </summary>
    public override double AdcClockDeviation => throw new NotSupportedException();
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
    public override uint OverloadChannel1Adc => (uint)ReadDouble(48, false);

    public override uint OverloadChannel1AnalogueMultiplier => (uint)ReadDouble(50, false);

    public override double OffsetChannel1 => ReadDouble(52, true);

    public override uint OverloadChannel2Adc => (uint)ReadDouble(54, false);

    public override uint OverloadChannel2AnalogueMultiplier => (uint)ReadDouble(56, false);

    public override double OffsetChannel2 => ReadDouble(58, true);

    /// <summary>
    /// Stored in picosecond units, so a raw 150 reads as 150e-12.
    /// </summary>
    public double GainCorrectionInternalDelay
    {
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
