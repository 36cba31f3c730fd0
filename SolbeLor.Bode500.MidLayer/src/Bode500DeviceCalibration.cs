/*
 * Turns a device's stored calibration data into the correction tables, clock rates and tuning
 * words used for measurement and signal output. The constructor gets a Bode500CalibrationData from
 * a factory, which either deserializes the device's XML or builds defaults. It then copies the
 * values into the base-class tables (CorrectionValues, Delays, OffsetValues, OverloadDefinitions)
 * and into the fields of this class. For each measurement suite, PrecalculateCorrectionValues
 * first runs the base interpolation and then builds per-frequency V rms factors. CalculateVRms and
 * SetOutputLevel read those per-suite values, so for a given suite they depend on
 * PrecalculateCorrectionValues having run first. RemoveSuite drops both layers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Xml;
using System.Xml.Serialization;
using SolbeLor.Bode500.Engine;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Bode500.MidLayer.Calibration.Enumerations;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Calibration.Serialization;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.EmbeddedDevice;
using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Helper;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Bode500.MidLayer;

/// <summary>
/// Device-specific calibration that implements the V rms and power-limit interfaces on top of
/// DeviceCalibrationBase; all values are fixed by the constructor, and only the per-suite caches
/// change afterwards.
/// </summary>
internal class Bode500DeviceCalibration : DeviceCalibrationBase, IVRmsCalibration, IPowerLimitsCalibration
{
    /// <summary>
    /// Fills the shared calibration frequency grid once per process, before any instance exists.
    /// </summary>
    static Bode500DeviceCalibration()
    {
        // Ascending grid from 0.01 Hz to 450 MHz that CalibrationFrequencies returns for every
        // instance. Above 10 MHz the step widens: 1 MHz up to 50 MHz, about 1.67 MHz up to 100
        // MHz, 2.5 MHz up to 200 MHz and 5 MHz up to 450 MHz. The pairs 210000 / 210000.000001 and
        // 9999999.999 / 10000000 are nearly equal but remain distinct double keys. The top entry
        // matches the MaxFrequency limit set in the constructor.
        BodeCalibrationFrequenciesList = new List<double>(215)
        {
            0.01,
            0.03,
            0.1,
            0.3,
            1,
            2,
            5,
            10,
            20,
            50,
            100,
            200,
            500,
            700,
            1000,
            2000,
            3000,
            5000,
            6000,
            7000,
            10000,
            15000,
            18000,
            20000,
            22700,
            30000,
            40000,
            50000,
            60000,
            70000,
            80000,
            100000,
            140000,
            180000,
            210000,
            210000.000001,
            240000,
            280000,
            320000,
            400000,
            500000,
            600000,
            800000,
            1000000,
            1500000,
            2000000,
            3000000,
            4000000,
            5000000,
            6000000,
            7000000,
            8000000,
            9000000,
            9999999.999,
            10000000,
            11000000,
            12000000,
            13000000,
            14000000,
            15000000,
            16000000,
            17000000,
            18000000,
            19000000,
            20000000,
            21000000,
            22000000,
            23000000,
            24000000,
            25000000,
            26000000,
            27000000,
            28000000,
            29000000,
            30000000,
            31000000,
            32000000,
            33000000,
            34000000,
            35000000,
            36000000,
            37000000,
            38000000,
            39000000,
            40000000,
            41000000,
            42000000,
            43000000,
            44000000,
            45000000,
            46000000,
            47000000,
            48000000,
            49000000,
            50000000,
            51670000,
            53330000,
            55000000,
            56670000,
            58330000,
            60000000,
            61670000,
            63330000,
            65000000,
            66670000,
            68330000,
            70000000,
            71670000,
            73330000,
            75000000,
            76670000,
            78330000,
            80000000,
            81670000,
            83330000,
            85000000,
            86670000,
            88330000,
            90000000,
            91670000,
            93330000,
            95000000,
            96670000,
            98330000,
            100000000,
            102500000,
            105000000,
            107500000,
            110000000,
            112500000,
            115000000,
            117500000,
            120000000,
            122500000,
            125000000,
            127500000,
            130000000,
            132500000,
            135000000,
            137500000,
            140000000,
            142500000,
            145000000,
            147500000,
            150000000,
            152500000,
            155000000,
            157500000,
            160000000,
            162500000,
            165000000,
            167500000,
            170000000,
            172500000,
            175000000,
            177500000,
            180000000,
            182500000,
            185000000,
            187500000,
            190000000,
            192500000,
            195000000,
            197500000,
            200000000,
            205000000,
            210000000,
            215000000,
            220000000,
            225000000,
            230000000,
            235000000,
            240000000,
            245000000,
            250000000,
            255000000,
            260000000,
            265000000,
            270000000,
            275000000,
            280000000,
            285000000,
            290000000,
            295000000,
            300000000,
            305000000,
            310000000,
            315000000,
            320000000,
            325000000,
            330000000,
            335000000,
            340000000,
            345000000,
            350000000,
            355000000,
            360000000,
            365000000,
            370000000,
            375000000,
            380000000,
            385000000,
            390000000,
            395000000,
            400000000,
            405000000,
            410000000,
            415000000,
            420000000,
            425000000,
            430000000,
            435000000,
            440000000,
            445000000,
            450000000
        };
    }
    
    /// <summary>
    /// Single serializer for Bode500CalibrationData, built once and shared by GetCalibrationData
    /// and LoadCalibrationData.
    /// </summary>
    private static readonly XmlSerializer DataSerializer = new XmlSerializer(typeof(Bode500CalibrationData));

    /// <summary>
    /// Static, so every instance shares the same list object; a change to it through
    /// CalibrationFrequencies would affect all instances.
    /// </summary>
    internal static List<double> BodeCalibrationFrequenciesList { get; }

    /// <summary>
    /// 2^47 as an integer; SetDdsFrequency writes it as the local-oscillator tuning word outside
    /// single frequency conversion, which corresponds to half of fDds.
    /// </summary>
    private readonly ulong twoTimes47;
    /// <summary>
    /// Converts hertz to a 48-bit DDS tuning word. It is computed once from fDds in the
    /// constructor, so a later change to fDds does not update it.
    /// </summary>
    private readonly double twoTimes48DividedByFDds;
    /// <summary>
    /// Inverse of the factor above: the frequency of one tuning-word step, used to turn a rounded
    /// word back into the frequency actually produced.
    /// </summary>
    private readonly double fDdsDividedByTwoTimes48;

    private double _fQ;
    private double _minLinearPathFrequency;
    private double _intermediateFrequency;
    private Dictionary<double, PowerLimitsPoint> _powerLimits;
    private readonly DateTime _factoryCalibrationDate;
    private Bode500CalibrationData _data;
    private ImmutableList<double> gainPhaseInternalCalibrationFrequencies;
    private ImmutableList<double> impedanceCalibrationFrequencies;
    private ImmutableList<double> linearPathCalibrationFrequencies;
    private ImmutableList<double> channelGainCalibrationFrequencies;
    private double _fDds;
    private double _fSAdc;
    private double _aCInputTimeChannel1;
    private double _aCInputTimeChannel2;

    protected internal readonly double Offset1Base;
    protected internal readonly double Offset1DdsCoeff;
    protected internal readonly ushort Offset2;
    protected internal readonly ushort Offset3;
    private Dictionary<double, double> _offset3FineAdjustment;
    /// <summary>
    /// Per suite id, then per measurement frequency, then per attenuation setting: the V rms
    /// conversion factors. PrecalculateCorrectionValues fills an entry, CalculateVRms reads it and
    /// RemoveSuite deletes it. Only the outer level is a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Dictionary<double, Dictionary<Attenuation, PreCalculatedVRmsValue>>> interpolatedVRmsValues;

    public IEngine<IEmbeddedDevice> Engine { get; }
    /// <summary>
    /// Raises a change notification only when the value actually differs.
    /// </summary>
    public override double fQ { get => _fQ; protected set { if (_fQ == value) return; _fQ = value; OnPropertyChanged(); } }
    public override double MaxAFFrequency { get; }
    public override double MinRFFrequency { get; }

    /// <summary>
    /// Minimalfrequenz des Linearpfades
    /// </summary>
    public double MinLinearPathFrequency { get => _minLinearPathFrequency; set { if (_minLinearPathFrequency == value) return; _minLinearPathFrequency = value; OnPropertyChanged(); } }
    /// <summary>
    /// Zwischenfrequenz
    /// </summary>
    public double IntermediateFrequency { get => _intermediateFrequency; set { if (_intermediateFrequency == value) return; _intermediateFrequency = value; OnPropertyChanged(); } }

    public override ReceiverBandwidth MaxSwitchoverRangeBandwidth { get; }
    public override ReceiverBandwidth MaxBandwidth { get; }

    /// <summary>
    /// Equality here is reference equality on the dictionary, so assigning a new dictionary with
    /// the same content still raises the notification.
    /// </summary>
    public Dictionary<double, PowerLimitsPoint> PowerLimits { get => _powerLimits; set { if (Equals(_powerLimits, value)) return; _powerLimits = value; OnPropertyChanged(); } }
    public override List<double> CalibrationFrequencies => BodeCalibrationFrequenciesList;
    /// <summary>
    /// The serial number is the device's own, so a value set from outside is not kept.
    /// </summary>
    public override string SerialNumber { get => Engine.Device.SerialNumber; set { } }
    /// <summary>
    /// Parsed in the constructor; it stays default(DateTime) when the stored string is missing or
    /// does not match the expected format.
    /// </summary>
    public override DateTime FactoryCalibrationDate => _factoryCalibrationDate;
    internal override double PhaseShiftFrequencyForAFAttenuators { get; }
    internal override double PhaseShiftFrequencyForRFAttenuators { get; }
    /// <summary>
    /// Raw deserialized calibration data; the constructor reads every derived value from it, and
    /// PrecalculateCorrectionValues reads its conversion factors again per suite.
    /// </summary>
    internal Bode500CalibrationData Data { get => _data; private set { if (Equals(_data, value)) return; _data = value; OnPropertyChanged(); } }
    protected internal ImmutableList<double> GainPhaseInternalCalibrationFrequencies { get => gainPhaseInternalCalibrationFrequencies; [ExcludeFromCodeCoverage] set { if (Equals(gainPhaseInternalCalibrationFrequencies, value)) return; gainPhaseInternalCalibrationFrequencies = value; OnPropertyChanged(); } }
    protected internal ImmutableList<double> ImpedanceCalibrationFrequencies { get => impedanceCalibrationFrequencies; [ExcludeFromCodeCoverage] set { if (Equals(impedanceCalibrationFrequencies, value)) return; impedanceCalibrationFrequencies = value; OnPropertyChanged(); } }
    protected internal ImmutableList<double> LinearPathCalibrationFrequencies { get => linearPathCalibrationFrequencies; [ExcludeFromCodeCoverage] set { if (Equals(linearPathCalibrationFrequencies, value)) return; linearPathCalibrationFrequencies = value; OnPropertyChanged(); } }
    protected internal ImmutableList<double> ChannelGainCalibrationFrequencies { get => channelGainCalibrationFrequencies; [ExcludeFromCodeCoverage]  set { if (Equals(channelGainCalibrationFrequencies, value)) return; channelGainCalibrationFrequencies = value; OnPropertyChanged(); } }
    protected internal override double fDds { get => _fDds;  protected set { if (_fDds == value) return; _fDds = value; OnPropertyChanged(); } }
    protected internal override double fSAdc { get => _fSAdc;  protected set { if (_fSAdc == value) return; _fSAdc = value; OnPropertyChanged(); } }
    protected internal override double ACInputTimeChannel1 { get => _aCInputTimeChannel1;  protected set { if (_aCInputTimeChannel1 == value) return; _aCInputTimeChannel1 = value; OnPropertyChanged(); } }
    protected internal override double ACInputTimeChannel2 { get => _aCInputTimeChannel2;  protected set { if (_aCInputTimeChannel2 == value) return; _aCInputTimeChannel2 = value; OnPropertyChanged(); } }

    /// <summary>
    /// Output attenuator stage values for the first set of stages, each read once from
    /// OutputAttenuator by its stage key in the constructor.
    /// </summary>
    protected internal double D16_1 { get; }
    protected internal double D8_1 { get; }
    protected internal double D4_1 { get; }
    protected internal double D2_1 { get; }
    protected internal double D1_1 { get; }
    protected internal double D0p5_1 { get; }

    /// <summary>
    /// Same stage values for the second set of stages, read the same way.
    /// </summary>
    protected internal double D16_2 { get; }
    protected internal double D8_2 { get; }
    protected internal double D4_2 { get; }
    protected internal double D2_2 { get; }
    protected internal double D1_2 { get; }
    protected internal double D0p5_2 { get; }

    /// <summary>
    /// Frequency-keyed table copied from DcCalibrationOffset3FineAdjustment in the constructor.
    /// </summary>
    protected internal Dictionary<double, double> Offset3FineAdjustment { get => _offset3FineAdjustment; private set { if (Equals(_offset3FineAdjustment, value)) return; _offset3FineAdjustment = value; OnPropertyChanged(); } }

    /// <summary>
    /// Loading is deferred to a factory lambda that runs inside the other constructor. With
    /// initializeDefaults set, default data is built and the device's stored XML is not read.
    /// </summary>
    public Bode500DeviceCalibration(IEngine<IEmbeddedDevice> engine, bool initializeDefaults = false) : this(engine, () => LoadCalibrationData(engine, initializeDefaults)) { }

    /// <summary>
    /// Takes the data source as a delegate, so the same setup can run on device data, defaults or
    /// any other supplied Bode500CalibrationData.
    /// </summary>
    internal Bode500DeviceCalibration(IEngine<IEmbeddedDevice> engine, Func<Bode500CalibrationData> calibrationDataFactory)
    {
        interpolatedVRmsValues = new ConcurrentDictionary<Guid, Dictionary<double, Dictionary<Attenuation, PreCalculatedVRmsValue>>>();
        Engine = engine;

        // Must come first: every later statement in the constructor reads Data.
        Data = calibrationDataFactory();

        // Called on every construction, before any calibration value is read.
        Bode500CalibrationHelper.ResetFineAdjustment();

        try
        {
            // The stored string has no offset, so AssumeUniversal reads it as UTC; without
            // AdjustToUniversal the parsed value is converted to local time.
            _factoryCalibrationDate = DateTime.ParseExact(Data.DeviceCalibration.CalibrationDateTime.Value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            // Catches null as well, because ArgumentNullException derives from ArgumentException;
            // a bad date never stops construction.
            _factoryCalibrationDate = default;
        }

        ImpedanceCalibrationFrequencies = Data.DeviceCalibration.ImpedanceCalibrationFrequencies;
        LinearPathCalibrationFrequencies = Data.DeviceCalibration.LinearPathCalibrationFrequencies;
        ChannelGainCalibrationFrequencies = Data.DeviceCalibration.ChannelGainCalibrationFrequencies;
        GainPhaseInternalCalibrationFrequencies = Data.DeviceCalibration.GainPhaseInternalCalibrationFrequencies;
        GainPhaseCalibrationFrequencies = Data.DeviceCalibration.GainPhaseExternalCalibrationFrequencies;
        AttenuatorFrequencies = Data.DeviceCalibration.InputAttenuatorCalibrationFrequencies;

        // The deviation is applied in parts per million. For example, a nominal 10 MHz with a
        // deviation of 2 gives 10 MHz × 1.000002 = 10,000,020 Hz.
        fQ = Data.DeviceProperties.NominalQuartzFrequency.Value * (1 + (Data.DeviceCalibration.QuartzFrequencyDeviation.Value / 1e6));
        // The ADC sample rate is the corrected quartz frequency divided by 64; for the 10,000,020
        // Hz example this gives 156,250.3125 Hz.
        fSAdc = fQ / 64;
        // The DDS clock is 31 times the corrected quartz frequency. fQ must be set on the line
        // above first, and the three conversion fields below read this value.
        fDds = 31 * fQ;
        twoTimes47 = Convert.ToUInt64(Math.Pow(2, 47));
        // Both ratios are captured here from the fDds just set. For example, with fDds = 310 MHz,
        // 2^48 / fDds ≈ 907983.796 words per hertz, and one word step ≈ 1.1e-6 Hz.
        twoTimes48DividedByFDds = Math.Pow(2, 48) / fDds;
        fDdsDividedByTwoTimes48 = fDds / Math.Pow(2, 48);
        MaxAFFrequency = Data.DeviceProperties.MaxAFFrequency.Value;
        MinRFFrequency = Data.DeviceProperties.MinRFFrequency.Value;
        MinLinearPathFrequency = Data.DeviceProperties.MinLinearPathFrequency.Value;
        // SetDdsFrequency takes the intermediate frequency from the task's frequency
        // configuration, not from this property.
        IntermediateFrequency = 80.kHz();

        // Frequency-keyed limit points. The first argument stays at -50 at every point, while the
        // second falls from 16 through 13 to 7 between 100 MHz and 450 MHz.
        PowerLimits = new Dictionary<double, PowerLimitsPoint>
        {
            {0, new PowerLimitsPoint(-50, 16)},
            {100.MHz(), new PowerLimitsPoint(-50, 16)},
            {300.MHz(), new PowerLimitsPoint(-50, 13)},
            {450.MHz(), new PowerLimitsPoint(-50, 7)}
        };
        // PowerMin and PowerMax repeat the 0 Hz power-limit point, and MaxFrequency matches the
        // last calibration frequency.
        MinMaxValues = new Dictionary<MinMaxValue, double>
        {
            {MinMaxValue.MinSpan, 0.01},
            {MinMaxValue.MaxFrequency, 450.MHz() },
            {MinMaxValue.PowerMin, -50 },
            {MinMaxValue.PowerMax, 16 },
            {MinMaxValue.Span, CommonDefinitions.MinSpan }
        };
        // The ADC offsets are fixed at zero; only the two detector offsets come from the
        // calibration data.
        OffsetValues = new Dictionary<Overload, double>
        {
            {Overload.Channel1Adc, 0},
            {Overload.Channel1Detector, Data.DeviceCalibration.DetectorOffsetCH1.Value},
            {Overload.Channel2Adc, 0},
            {Overload.Channel2Detector, Data.DeviceCalibration.DetectorOffsetCH2.Value}
        };
        // Convert.ToUInt32 rounds to the nearest integer and throws OverflowException for negative
        // values or values above uint.MaxValue, so a bad stored threshold fails construction.
        OverloadDefinitions = new Dictionary<Overload, uint>
        {
            {Overload.Channel1Adc, Convert.ToUInt32(Data.DeviceCalibration.AdcOverloadCH1.Value)},
            {Overload.Channel1Detector, Convert.ToUInt32(Data.DeviceCalibration.DetectorOverloadCH1.Value)},
            {Overload.Channel2Adc, Convert.ToUInt32(Data.DeviceCalibration.AdcOverloadCH2.Value)},
            {Overload.Channel2Detector, Convert.ToUInt32(Data.DeviceCalibration.DetectorOverloadCH2.Value)}
        };
        PNom = Data.DeviceCalibration.OutputPowerNominal.Value;
        MaxBandwidth = ReceiverBandwidth.Hz30000000;
        ACInputTimeChannel1 = Data.DeviceCalibration.AcInputTimeCH1.Value;
        ACInputTimeChannel2 = Data.DeviceCalibration.AcInputTimeCH2.Value;
        D16_1 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator1_16dB].Value;
        D8_1 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator1_8dB].Value;
        D4_1 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator1_4dB].Value;
        D2_1 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator1_2dB].Value;
        D1_1 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator1_1dB].Value;
        D0p5_1 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator1_0p5dB].Value;
        D16_2 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator2_16dB].Value;
        D8_2 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator2_8dB].Value;
        D4_2 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator2_4dB].Value;
        D2_2 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator2_2dB].Value;
        D1_2 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator2_1dB].Value;
        D0p5_2 = Data.DeviceCalibration.OutputAttenuator[Bode500SourceAttenuator.Attenuator2_0p5dB].Value;
        // Each correction type gets two separate but identical dictionaries, one per measurement
        // algorithm, built from the same source values. Here the output power response is stored
        // as the real part, with an imaginary part of 0.
        CorrectionValues[CalibrationType.SourceLevel] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.OutputPowerFrequencyResponse.ToDictionary(i => i.Key, i => new Complex(i.Value.Value, 0))},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.OutputPowerFrequencyResponse.ToDictionary(i => i.Key, i => new Complex(i.Value.Value, 0))}
        };
        CorrectionValues[CalibrationType.InputAttenuatorCh1] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.InputAttenuatorCH1.ToDictionary(i => i.Key, i => i.Value.ToComplex())},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.InputAttenuatorCH1.ToDictionary(i => i.Key, i => i.Value.ToComplex())}
        };
        // Unlike channel 1, the channel 2 attenuator values are stored inverted (1 / value).
        // PrecalculateCorrectionValues divides by their magnitude, which therefore multiplies by
        // the stored magnitude.
        CorrectionValues[CalibrationType.Channel2InputAttenuator] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.InputAttenuatorCH2.ToDictionary(i => i.Key, i => 1 / i.Value.ToComplex())},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.InputAttenuatorCH2.ToDictionary(i => i.Key, i => 1 / i.Value.ToComplex())}
        };
        CorrectionValues[CalibrationType.Channel1LinearPath] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.LinearPathCH1.ToDictionary(i => i.Key, i => i.Value.ToComplex())},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.LinearPathCH1.ToDictionary(i => i.Key, i => i.Value.ToComplex())}
        };
        // Inverted like the channel 2 attenuator above; the divide in PrecalculateCorrectionValues
        // undoes the inversion, so both channels end up scaled by the stored magnitude.
        CorrectionValues[CalibrationType.Channel2LinearPath] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.LinearPathCH2.ToDictionary(i => i.Key, i => 1 / i.Value.ToComplex())},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.LinearPathCH2.ToDictionary(i => i.Key, i => 1 / i.Value.ToComplex())}
        };
        // Must be set before the two gain/phase tables below, because their ToDictionary lambdas
        // run immediately and index Delays.
        Delays = new Dictionary<DelayType, double>
        {
            { DelayType.ExternalChannels, Data.DeviceCalibration.GainPhaseExternalDelay.Value },
            { DelayType.InternalChannels, Data.DeviceCalibration.GainPhaseInternalDelay.Value }
        };
        // Unlike the tables above, the external and internal gain/phase tables have separate
        // stored sets per algorithm. Each value is turned into a complex number from its frequency
        // key and the matching delay.
        CorrectionValues[CalibrationType.ExternalChannelCh1] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.GainPhaseExternal[MeasurementAlgorithm.Algorithm3D].ToDictionary(i => i.Key, i => i.Value.ToComplex(i.Key, Delays[DelayType.ExternalChannels]))},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.GainPhaseExternal[MeasurementAlgorithm.SingleFrequencyConversion].ToDictionary(i => i.Key, i => i.Value.ToComplex(i.Key, Delays[DelayType.ExternalChannels]))}
        };
        CorrectionValues[CalibrationType.GainPhaseInternalReference] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.GainPhaseInternal[MeasurementAlgorithm.Algorithm3D].ToDictionary(i => i.Key, i => i.Value.ToComplex(i.Key, Delays[DelayType.InternalChannels]))},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.GainPhaseInternal[MeasurementAlgorithm.SingleFrequencyConversion].ToDictionary(i => i.Key, i => i.Value.ToComplex(i.Key, Delays[DelayType.InternalChannels]))}
        };
        // The three impedance tables are already complex in the data and are copied without
        // conversion.
        CorrectionValues[CalibrationType.ReflectionRatioAlpha] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.ImpedanceCalibrationAlpha[MeasurementAlgorithm.Algorithm3D].ToDictionary(i => i.Key, i => i.Value.Value)},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.ImpedanceCalibrationAlpha[MeasurementAlgorithm.SingleFrequencyConversion].ToDictionary(i => i.Key, i => i.Value.Value)}
        };
        CorrectionValues[CalibrationType.ReflectionFactorOfZF] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.ImpedanceCalibrationRF[MeasurementAlgorithm.Algorithm3D].ToDictionary(i => i.Key, i => i.Value.Value)},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.ImpedanceCalibrationRF[MeasurementAlgorithm.SingleFrequencyConversion].ToDictionary(i => i.Key, i => i.Value.Value)}
        };
        CorrectionValues[CalibrationType.ReflectionFactorOfZR] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.ImpedanceCalibrationRR[MeasurementAlgorithm.Algorithm3D].ToDictionary(i => i.Key, i => i.Value.Value)},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.ImpedanceCalibrationRR[MeasurementAlgorithm.SingleFrequencyConversion].ToDictionary(i => i.Key, i => i.Value.Value)}
        };
        // DC calibration entries read by key; Offset2 and Offset3 go through Convert.ToUInt16,
        // which rounds and throws OverflowException outside 0 to 65535.
        Offset1Base = Data.DeviceCalibration.DcCalibration[DcCalibrationValue.Offset1Base].Value;
        Offset1DdsCoeff = Data.DeviceCalibration.DcCalibration[DcCalibrationValue.Offset1DdsCoeff].Value;
        Offset2 = Convert.ToUInt16(Data.DeviceCalibration.DcCalibration[DcCalibrationValue.Offset2].Value);
        Offset3 = Convert.ToUInt16(Data.DeviceCalibration.DcCalibration[DcCalibrationValue.Offset3].Value);
        Offset3FineAdjustment = Data.DeviceCalibration.DcCalibrationOffset3FineAdjustment.ToDictionary(i => i.Key, i => i.Value.Value);
        // Frequency-response values go through ToMagnitude and are kept as real-only complex
        // numbers. PrecalculateCorrectionValues reads the real part of the interpolated result.
        CorrectionValues[CalibrationType.FrequencyResponseChannel1External] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Algorithm3D].ToDictionary(i => i.Key, i => new Complex(i.Value.Value.ToMagnitude(), 0))},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.SingleFrequencyConversion].ToDictionary(i => i.Key, i => new Complex(i.Value.Value.ToMagnitude(), 0))}
        };
        CorrectionValues[CalibrationType.UrefFixCh2] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.FrequencyResponseCH2External[MeasurementAlgorithm.Algorithm3D].ToDictionary(i => i.Key, i => new Complex(i.Value.Value.ToMagnitude(), 0))},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.FrequencyResponseCH2External[MeasurementAlgorithm.SingleFrequencyConversion].ToDictionary(i => i.Key, i => new Complex(i.Value.Value.ToMagnitude(), 0))}
        };
        CorrectionValues[CalibrationType.UrefLoCh1] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.FrequencyResponseCH1Internal[MeasurementAlgorithm.Algorithm3D].ToDictionary(i => i.Key, i => new Complex(i.Value.Value.ToMagnitude(), 0))},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.FrequencyResponseCH1Internal[MeasurementAlgorithm.SingleFrequencyConversion].ToDictionary(i => i.Key, i => new Complex(i.Value.Value.ToMagnitude(), 0))}
        };
        CorrectionValues[CalibrationType.UrefLoCh2] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            {MeasurementAlgorithm.Algorithm3D, Data.DeviceCalibration.FrequencyResponseCH2Internal[MeasurementAlgorithm.Algorithm3D].ToDictionary(i => i.Key, i => new Complex(i.Value.Value.ToMagnitude(), 0))},
            {MeasurementAlgorithm.SingleFrequencyConversion, Data.DeviceCalibration.FrequencyResponseCH2Internal[MeasurementAlgorithm.SingleFrequencyConversion].ToDictionary(i => i.Key, i => new Complex(i.Value.Value.ToMagnitude(), 0))}
        };
        // Replaces the device's InitValues with a new object. This must happen before the LED
        // update below, which writes into engine.Device.InitValues.LedData.
        engine.Device.InitValues = new InitValues
        {
            Nz = Convert.ToUInt16(Data.DeviceCalibration.DcCalibrationOffset.Value)
        };

        // The test device uses the default LED settings instead of reading the stored settings
        // container (the whole default Settings would read and write the board's network files).
        var ledSettings = engine.Device is Bode500TestDevice ? new LedSettings() : SettingsContainer.Deserialize(false).LedConfiguration;
        // When no LED settings are available, LedData keeps whatever the new InitValues holds.
        ledSettings?.UpdateLedData(engine.Device.InitValues.LedData);
    }

    /// <summary>
    /// Reads the same XML path as LoadCalibrationData but for any device. ToArray copies the
    /// returned bytes into the stream's buffer.
    /// </summary>
    public static Bode500CalibrationData GetCalibrationData(IEmbeddedDevice device)
    {
        var xmlReader = XmlReader.Create(new MemoryStream(device.ReadCalibrationData().ToArray()), GetXmlReaderSettings());
        // A null result from deserialization becomes an InvalidOperationException whose message is
        // the type name.
        return (Bode500CalibrationData?)DataSerializer.Deserialize(xmlReader) ?? throw new InvalidOperationException(nameof(Bode500CalibrationData));
    }

    /// <summary>
    /// Runs inside the constructor through the factory lambda. Defaults skip the device read
    /// entirely, and otherwise a failed read or bad XML surfaces as an exception from the
    /// constructor.
    /// </summary>
    private static Bode500CalibrationData LoadCalibrationData(IEngine<IEmbeddedDevice> engine, bool initializeDefaults)
    {
        if (initializeDefaults)
        {
            var defaultData = new Bode500CalibrationData();
            // A freshly constructed object is not usable until DefaultInitialization has filled
            // it.
            defaultData.DefaultInitialization();
            return defaultData;
        }

        var xmlReader = XmlReader.Create(new MemoryStream(engine.Device.ReadCalibrationData().ToArray()), GetXmlReaderSettings());
        var calibrationData = (Bode500CalibrationData?)DataSerializer.Deserialize(xmlReader) ?? throw new InvalidOperationException(nameof(Bode500CalibrationData));
        return calibrationData;
    }

    /// <summary>
    /// The base calibration runs first. Reflection factors are then added only when
    /// InternalImpedance is exactly true; null and false both skip them.
    /// </summary>
    public override void ApplyCalibration(IMeasurementTask task)
    {
        base.ApplyCalibration(task);
        if (task.MeasurementSuite.MeasurementModeCalibrationConfiguration.InternalImpedance == true)
        {
            ApplyReflectionCalibrationFactors(task, true);
        }
    }

    /// <summary>
    /// Converts the two measured channel magnitudes to V rms using factors precomputed for the
    /// task's suite and frequency.
    /// </summary>
    public void CalculateVRms(MeasurementTask task)
    {
        // Tasks from other command definitions are left untouched, without an error.
        if (task.Definition is not Bode500CommandDefinition config)
        {
            return;
        }

        var inputLevel = task.InputLevel ?? throw new ArgumentNullException(nameof(task.InputLevel));
        // The indexers throw KeyNotFoundException if PrecalculateCorrectionValues has not run for
        // this suite, or did not include this exact frequency.
        var vRmFactorsForFrequency = interpolatedVRmsValues[task.MeasurementSuiteId][task.Frequency];
        // Only Attenuation.Off and Attenuation.dB20 entries exist, so any other attenuation
        // setting fails the lookup on the next line.
        var attenuationPath1 = task.DeviceConfiguration.Attenuation[Channel.Channel1];
        // Path priority per channel: impedance bridge uses the internal factor, otherwise linear
        // path, otherwise external.
        var conversionFactorCompleteFrequencyPath1 = config.Channel1ImpedanceBridge ? vRmFactorsForFrequency[attenuationPath1].Channel1Internal: config.Channel1Linear ? vRmFactorsForFrequency[attenuationPath1].Channel1Linear: vRmFactorsForFrequency[attenuationPath1].Channel1External;
        var attenuationPath2 = task.DeviceConfiguration.Attenuation[Channel.Channel2];
        var conversionFactorCompleteFrequencyPath2 = (config.Channel2ImpedanceBridge ? vRmFactorsForFrequency[attenuationPath2].Channel2Internal : config.Channel2Linear ? vRmFactorsForFrequency[attenuationPath2].Channel2Linear : vRmFactorsForFrequency[attenuationPath2].Channel2External);

        // For example, a channel magnitude of 0.5 with a factor of 2 gives 1.0 V rms.
        inputLevel.VRmsChannel1 = task.ValueChannel1.Magnitude * conversionFactorCompleteFrequencyPath1;
        inputLevel.VRmsChannel2 = task.ValueChannel2.Magnitude * conversionFactorCompleteFrequencyPath2;
    }
    
    /// <summary>
    /// TryRemove makes this a no-op for a suite that never had V rms values precalculated.
    /// </summary>
    public override void RemoveSuite(Guid suiteId)
    {
        base.RemoveSuite(suiteId);
        interpolatedVRmsValues.TryRemove(suiteId, out _);
    }

    internal override void PrecalculateCorrectionValues(Guid suiteId, ImmutableList<double> measurementPoints,
        double switchoverFrequency,
        double shortDelayTime, double rLoad)
    {
        // The base call must run first: it fills InterpolatedCalibrationValues for this suite,
        // which the next line reads.
        base.PrecalculateCorrectionValues(suiteId, measurementPoints, switchoverFrequency, shortDelayTime, rLoad);
        var correctionFactorsForSuite = InterpolatedCalibrationValues[suiteId];
        
        var vrmsValues = new Dictionary<double, Dictionary<Attenuation, PreCalculatedVRmsValue>>();
        // The dictionary is registered for the suite before it is filled, and rerunning for the
        // same suite replaces the earlier table.
        interpolatedVRmsValues[suiteId] = vrmsValues;
        foreach (var measurementPoint in measurementPoints)
        {
            // Points at or below the switchover use Algorithm3D, points above it use
            // SingleFrequencyConversion. For example, with a 100 kHz switchover, 100 kHz picks
            // Algorithm3D and 100.001 kHz picks SingleFrequencyConversion.
            var algorithm = measurementPoint <= switchoverFrequency ? MeasurementAlgorithm.Algorithm3D : MeasurementAlgorithm.SingleFrequencyConversion;
            // Each internal or external factor is the stored per-algorithm conversion factor
            // divided by the real part of the matching interpolated frequency response at this
            // point.
            var ch1Internal = Data.DeviceCalibration.ConversionFactorCH1Internal[algorithm].Value / correctionFactorsForSuite[CalibrationType.UrefLoCh1][measurementPoint].Real;
            var ch1External = Data.DeviceCalibration.ConversionFactorCH1External[algorithm].Value / correctionFactorsForSuite[CalibrationType.FrequencyResponseChannel1External][measurementPoint].Real;
            // Channel 1 linear is scaled by the linear-path magnitude. Channel 2 linear, below,
            // divides by the magnitude of its inverted table, which gives the same scaling.
            var ch1Linear = ch1External * correctionFactorsForSuite[CalibrationType.Channel1LinearPath][measurementPoint].Magnitude;
            var ch2Internal = Data.DeviceCalibration.ConversionFactorCH2Internal[algorithm].Value / correctionFactorsForSuite[CalibrationType.UrefLoCh2][measurementPoint].Real;
            var ch2External = Data.DeviceCalibration.ConversionFactorCH2External[algorithm].Value / correctionFactorsForSuite[CalibrationType.UrefFixCh2][measurementPoint].Real;
            var ch2Linear = ch2External / correctionFactorsForSuite[CalibrationType.Channel2LinearPath][measurementPoint].Magnitude;
            // Magnitudes of the two input attenuator corrections; they are applied only to the
            // external factors of the dB20 entry below.
            var sourceMag = correctionFactorsForSuite[CalibrationType.InputAttenuatorCh1][measurementPoint].Magnitude;
            var inputMag = correctionFactorsForSuite[CalibrationType.Channel2InputAttenuator][measurementPoint].Magnitude;
            
            // The dB20 entry changes only the external factors; internal and linear factors are
            // the same as for Off. A duplicate measurement point simply rewrites the same key with
            // the same values.
            vrmsValues[measurementPoint] = new Dictionary<Attenuation, PreCalculatedVRmsValue>
            {
                { Attenuation.Off, new PreCalculatedVRmsValue(ch1Internal, ch1External, ch1Linear, ch2Internal, ch2External, ch2Linear) },
                { Attenuation.dB20, new PreCalculatedVRmsValue(ch1Internal, ch1External * sourceMag, ch1Linear, ch2Internal, ch2External / inputMag, ch2Linear) }
            };
            
        }
    }

    /// <summary>
    /// Passes the ADC sample rate derived from the quartz frequency, together with MaxAFFrequency.
    /// </summary>
    internal override FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor> filterQueue)
    {
        return new Bode500FrequencyConfiguration(setup, filterQueue, fSAdc, MaxAFFrequency);
    }

    internal override (bool?, IProcessingState?) PerformOverloadDetection(MeasurementTask task)
    {
        // The base detection runs first, and its result is returned unchanged; this method only
        // raises the input levels.
        var result = base.PerformOverloadDetection(task);

        // When detection is disabled or the sample count is incomplete, no detector-based level is
        // added.
        if (task.DeviceConfiguration.DisableOverflowDetection || task.ReceivedSamplesCount < task.RequestedSamplesCount)
        {
            return result;
        }

        var vDetInput1 = Math.Abs(task.DetectorValueChannel1 - OffsetValueDetectorCh1);
        var vDetInput2 = Math.Abs(task.DetectorValueChannel2 - OffsetValueDetectorCh2);

        // The level is the offset-corrected detector value divided by the overload threshold. For
        // example, a detector value of 1200 with an offset of 200 and a threshold of 4000 gives
        // 0.25.
        var overload1 = vDetInput1 / OverloadDefinitionDetectorCh1;
        var overload2 = vDetInput2 / OverloadDefinitionDetectorCh2;

        // Math.Max keeps the higher of the existing and detector-based levels, so this step can
        // only raise a channel's level.
        task.InputLevel.Channel1 = Math.Max(task.InputLevel.Channel1, overload1);
        task.InputLevel.Channel2 = Math.Max(task.InputLevel.Channel2, overload2);
        return result;
    }

    /// <summary>
    /// Chooses which gain/phase corrections to apply from the channel path settings and the
    /// calibration configuration.
    /// </summary>
    internal override void ApplyDeviceCalibration(MeasurementTask task)
    {
        // A task that already failed gets no corrections and is not marked as calibrated by this
        // instance.
        if (task.State == MeasurementTaskState.GeneralTaskError)
        {
            return;
        }
        
        if (task.Definition is not Bode500CommandDefinition config)
        {
            throw new ArgumentException(Exceptions.TaskNotBodeTask);
        }

        // The Contains check keeps this instance listed once even if the method runs again for the
        // same task.
        if (!task.AppliedCalibrations.Contains(this))
        {
            task.AppliedCalibrations.Add(this);
        }

        // A channel routed through the impedance bridge gets no path correction. Otherwise the
        // linear path takes precedence over the 20 dB attenuator, and a channel with neither gets
        // nothing.
        if (!config.Channel1ImpedanceBridge)
        {
            if (config.Channel1Linear)
            {
                ApplyGainPhaseCalibration(task, CalibrationType.Channel1LinearPath);
            }
            else if (config.Channel1Attenuator20dB)
            {
                ApplyGainPhaseCalibration(task, CalibrationType.InputAttenuatorCh1);
            }
        }

        if (!config.Channel2ImpedanceBridge)
        {
            if (config.Channel2Linear)
            {
                ApplyGainPhaseCalibration(task, CalibrationType.Channel2LinearPath);
            }
            else if (config.Channel2Attenuator20dB)
            {
                ApplyGainPhaseCalibration(task, CalibrationType.Channel2InputAttenuator);
            }
        }

        // The task's own configuration wins; the suite configuration is used only when the task
        // has none.
        var calibrationConfiguration = task.MeasurementModeCalibrationConfiguration ?? task.MeasurementSuite.MeasurementModeCalibrationConfiguration; 

        // External takes precedence over internal, and both must be exactly true; null counts as
        // off. The external case applies only the ExternalChannelCh1 correction.
        if (calibrationConfiguration.DeviceGainExternal == true)
        {
            ApplyGainPhaseCalibration(task, CalibrationType.ExternalChannelCh1);
        }
        else if (calibrationConfiguration.DeviceGainInternal == true)
        {
            ApplyGainPhaseCalibration(task, CalibrationType.GainPhaseInternalReference);
        }

    }

    /// <summary>
    /// Intentionally empty: the constructor already assigns AttenuatorFrequencies and
    /// GainPhaseCalibrationFrequencies from the stored data.
    /// </summary>
    protected override void DefineAttenuatorFrequencies() { }
    protected override void DefineGainPhaseCalibrationFrequencies() { }

    /// <summary>
    /// Throws for a non-Bode500 definition. It then records this instance, sets the output level
    /// and sets the DDS tuning words, in that order.
    /// </summary>
    protected override void CalibrateSource(MeasurementTask task)
    {
        if (task.Definition is not Bode500CommandDefinition config)
        {
            throw new ArgumentException(Exceptions.TaskNotBodeTask);
        }

        task.AppliedCalibrations.Add(this);

        var bode500CommandDefinition = (Bode500CommandDefinition)task.Definition;
        SetOutputLevel(task, bode500CommandDefinition);
        SetDdsFrequency(task, task.DeviceConfiguration, bode500CommandDefinition);
    }

    /// <summary>
    /// Uses the suite's precalculated SourceLevel correction at the device configuration frequency.
    /// If it is missing, it logs with a user notification and interpolates the stored SourceLevel
    /// table directly.
    /// </summary>
    protected void SetOutputLevel(MeasurementTask task, Bode500CommandDefinition config)
    {
        try
        {
            Bode500CalibrationHelper.SetOutputLevel(config, this, task.DeviceConfiguration.SourceLevel.ToDBm(),
                InterpolatedCalibrationValues[task.MeasurementSuiteId][CalibrationType.SourceLevel][task.DeviceConfiguration.Frequency].Real);
        }
        catch (KeyNotFoundException e)
        {
            // A KeyNotFoundException is raised both for a missing suite and for a frequency that
            // was not precalculated, so either case reaches this fallback.
            Log.Write(() => $"{Exceptions.PreCalculatedCalibrationValueMissing} {CalibrationType.SourceLevel}, {task.Frequency} Hz", "Calibration", LogLevel.NotifyUser, this, e);
            var interpolation = GetInterpolation(CalibrationType.SourceLevel, MaxAFFrequency);
            // The fallback evaluates the real part at task.Frequency, while the precalculated
            // lookup above uses task.DeviceConfiguration.Frequency.
            Bode500CalibrationHelper.SetOutputLevel(config, this, task.DeviceConfiguration.SourceLevel.ToDBm(), interpolation[ComplexPart.Real].Interpolate(task.Frequency));
        }
    }

    /// <summary>
    /// Turns the requested source frequency into a 48-bit DDS tuning word, and stores both the word
    /// and the frequency that word actually produces.
    /// </summary>
    protected void SetDdsFrequency(IMeasurementTask task, IReadOnlyDeviceConfiguration setup, Bode500CommandDefinition config)
    {
        var df = setup.Frequency;
        // Convert.ToUInt64 rounds to the nearest integer, with ties to even, and throws
        // OverflowException for negative frequencies. For example, with fDds = 310 MHz, 1000 Hz
        // gives 907,983,795.84, which rounds to 907,983,796.
        var ddsFreq48Bits = Convert.ToUInt64(twoTimes48DividedByFDds * df);
        // Converting the rounded word back gives the real output frequency; in the example it is
        // about 1000.00000018 Hz.
        var corrDf = ddsFreq48Bits * fDdsDividedByTwoTimes48;
        config.SourceDdsFrequency = ddsFreq48Bits;
        config.SourceDeviceFrequency = corrDf;

        if (task.FrequencyConfiguration.Algorithm == MeasurementAlgorithm.SingleFrequencyConversion)
        {
            var intermediateFrequency = task.FrequencyConfiguration.IntermediateFrequency;
            // The local oscillator sits one intermediate frequency above the corrected source
            // frequency, and is rounded to a tuning word the same way.
            var loFreq = corrDf + intermediateFrequency;
            var ddsFreqLo48Bits = Convert.ToUInt64(twoTimes48DividedByFDds * loFreq);
            var ddsLocalOscillatorDeviceFrequency = ddsFreqLo48Bits * fDdsDividedByTwoTimes48;
            config.LocalOscillatorDdsFrequency = ddsFreqLo48Bits;
            config.LocalOscillatorDeviceFrequency = ddsLocalOscillatorDeviceFrequency;
        }
        else
        {
            // Only the tuning word is written here; LocalOscillatorDeviceFrequency keeps whatever
            // value it held before.
            config.LocalOscillatorDdsFrequency = twoTimes47;
        }

        // Uses the rounded device frequency and a strict comparison, so exactly 35000 Hz leaves
        // the controller disabled.
        config.EnableOffsetCorrectionController = config.SourceDeviceFrequency > 35000;
    }
}
