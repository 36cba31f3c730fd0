using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Xml;
using System.Xml.Serialization;
using MathNet.Numerics.LinearAlgebra;
using Vector = MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex>;
using SolbeLor.BaseCalibrator;
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseCalibrator.Helper;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCalibrator.MemoryMapping;
using SolbeLor.BaseCalibrator.ReferenceStandards;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode500.Calibrator.MemoryMapping;
using SolbeLor.Bode500.Engine;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Bode500.MidLayer.Calibration.Enumerations;
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.Helper;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Bode500.Calibrator;

/// <summary>
/// Factory calibration of the Bode 500. The calibration values live in the XML calibration data
/// of the device: they are loaded into the memory mapping when the calibrator is created, the SCPI
/// device synchronizes them with its result objects, and <see cref="WriteFile"/> writes them back
/// to the device, which reads them at its next open.
/// </summary>
internal sealed class Bode500Calibrator
    : DeviceCalibratorBase<Bode500DeviceConfiguration, Bode500MemoryMapping, Bode500MeasurementTask,
        Bode500MeasurementTaskHandler, VnaMeasurementSuite<Bode500DeviceConfiguration>, MeasurementTask>, ICalibrator
{
    /// <summary> DAC level of the source at which the nominal output power is given </summary>
    private const ushort NominalDacLevel = 511;

    /// <summary> Step of the source attenuators in dB; each chain has six stages of 0.5 to 16 dB </summary>
    private const double SourceAttenuatorStep = 0.5;

    /// <summary> Change of offset 3 with which the slope of the output voltage is measured </summary>
    private const ushort FineAdjustmentStep = 64;

    private static readonly XmlSerializer DataSerializer = new(typeof(Bode500CalibrationData));

    private readonly IApplyCalibratorValues scpiDevice;

    private readonly Dictionary<double, Complex> externalElementsImpedanceCalibrationThru = [];

    private IReferenceStandard impedanceReferenceStandard;

    public Bode500Calibrator(IApplyCalibratorValues scpiDevice, Bode500MeasurementTaskHandler measurementTaskHandler) : base(measurementTaskHandler)
    {
        this.scpiDevice = scpiDevice;
        measurementTaskHandler.ConfigureForCalibration(h => new Bode500CalibratorSettings(h));

        SingleBoardTest = new Bode500SingleBoardTest(MeasurementTaskHandler.Engine, this, () => (Bode500DeviceCalibration)MeasurementTaskHandler.DeviceCalibration);

        Suite = new VnaMeasurementSuite<Bode500DeviceConfiguration>(MeasurementTaskHandler, MeasurementMode.GainPhase) { CheckIsInitialized = false };

        // The frequency lists are the keys of the XML tables, so every value of the tables has its
        // entry in the mapping; a table that starts at 0 Hz is measured at the lowest measurable
        // frequency there (its first key stands for the table's first key when synchronizing).
        CalibrationData = Bode500DeviceCalibration.GetCalibrationData(Device);
        var values = CalibrationData.DeviceCalibration;
        MemoryMapping = new Bode500MemoryMapping(Engine)
        {
            ImpedanceCalibrationFrequencies = Measurable(values.ImpedanceCalibrationFrequencies),
            InputAttenuatorCalibrationFrequencies = Measurable(values.InputAttenuatorCalibrationFrequencies),
            LinearPathCalibrationFrequencies = Measurable(values.LinearPathCalibrationFrequencies),
            GainPhaseCalibrationFrequencies = Measurable(values.GainPhaseExternalCalibrationFrequencies),
            GainPhaseInternalCalibrationFrequencies = Measurable(values.GainPhaseInternalCalibrationFrequencies),
            ChannelGainCalibrationFrequencies = values.ChannelGainCalibrationFrequencies.Distinct().ToList(),
            DcCalibrationValues = values.DcCalibration.Keys.ToList(),
            DcCalibrationFineAdjustmentLevels = values.DcCalibrationOffset3FineAdjustment.Keys.ToList(),
        };
        MemoryMapping.Initialize();

        // The XML keeps the whole attenuation of the input attenuators and the linear path, not a
        // deviation from a nominal value.
        InputAttenuatorNominalAttenuation = 0;
    }

    /// <summary> Calibration data of the device, as it is written by <see cref="WriteFile"/> </summary>
    public Bode500CalibrationData CalibrationData { get; private set; }

    /// <summary> Measured values of the open standard per frequency </summary>
    public ObservableDictionary<double, Complex> ExternalElementsImpedanceCalibrationOpen { get; } = new();

    /// <summary> Measured values of the short standard per frequency </summary>
    public ObservableDictionary<double, Complex> ExternalElementsImpedanceCalibrationShort { get; } = new();

    /// <summary> Measured values of the load standard per frequency </summary>
    public ObservableDictionary<double, Complex> ExternalElementsImpedanceCalibrationLoad { get; } = new();

    public IReferenceStandard ImpedanceReferenceStandard
    {
        get => impedanceReferenceStandard;
        set
        {
            if (Equals(impedanceReferenceStandard, value)) return;
            impedanceReferenceStandard = value;
            OnPropertyChanged();
        }
    }

    public MemoryMappingBase Results => MemoryMapping;

    public ISingleBoardTest SingleBoardTest { get; }

    public int HardwareRevision => MeasurementTaskHandler.HardwareRevision;

    public string SerialNumber => MeasurementTaskHandler.SerialNumber;

    public string BoardSerialNumber => MeasurementTaskHandler.Device.BoardSerialNumber;

    private IEmbeddedDevice Device => ((IEngine<IEmbeddedDevice>)Engine).Device;

    private Bode500DeviceCalibration DeviceCalibration => (Bode500DeviceCalibration)MeasurementTaskHandler.DeviceCalibration;

    /// <summary>
    /// The Bode 500 has no default calibration memory; its default calibration is the default XML
    /// document, which the single-board test writes instead.
    /// </summary>
    public byte[] ReadDefaultMemory(uint? deviceRevision) => throw new NotSupportedException();

    #region Store

    /// <summary>
    /// Takes the values of the SCPI device's result objects into <see cref="CalibrationData"/> and
    /// writes it to the device as its calibration file. The Bode 500 has one calibration file, so
    /// <paramref name="fileName"/> is not used.
    /// </summary>
    public override void WriteFile(string fileName)
    {
        scpiDevice.SynchronizeToDeviceData(CalibrationData);
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, CalibrationBase.GetXmlWriterSettings()))
        {
            DataSerializer.Serialize(writer, CalibrationData);
        }

        if (!Device.WriteCalibrationData(stream.ToArray()))
            throw new IOException(nameof(WriteFile));
    }

    /// <summary> Reads the calibration data of the device again and hands it to the SCPI device </summary>
    void ICalibrator.ReadFlash()
    {
        CalibrationData = Bode500DeviceCalibration.GetCalibrationData(Device);
        scpiDevice.SynchronizeFromDeviceData(CalibrationData);
    }

    void ICalibrator.WriteFlash() => WriteFile(string.Empty);

    #endregion

    #region Trigger

    public override (uint Frequency, uint DutyCycle) GetTriggerInputState()
    {
        var pinData = Device.WriteCommand(new GetTriggerInputStateCommand()).TriggerPinData;
        return (pinData.Frequency, pinData.DutyCycle);
    }

    public override void SetTriggerOutput(uint frequency, uint dutyCycle)
    {
        var configuration = new TriggerOutputConfiguration { PinState = frequency > 0 ? TriggerPinState.Test : TriggerPinState.Disabled };
        configuration.SetFrequencyAndDutyCycle(frequency, dutyCycle);
        Device.WriteCommand(new SetTriggerOutConfigurationCommand(configuration));
    }

    #endregion

    #region Clock

    public override double PerformDDSClockFrequencyMeasurement(double frequency, double voltage)
    {
        SetDefaultSuiteSettings();
        return base.PerformDDSClockFrequencyMeasurement(frequency, voltage);
    }

    /// <summary> The ADC clock of the Bode 500 is derived from the same quartz as the DDS clock </summary>
    public double PerformADCClockFrequencyMeasurement(double frequency, double measuredFrequency, double voltage) => throw new NotSupportedException();

    #endregion

    #region Source

    /// <summary>
    /// Switches the source on at <paramref name="frequency"/> with both attenuator chains set and
    /// the DAC at the nominal level, so that the output power can be measured with a power meter;
    /// the source stays on after the run.
    /// </summary>
    public override void PerformSourcePowerMeasurement(double frequency, double attenuator1, double attenuator2, bool isSourceOn = true)
    {
        RunStep(nameof(PerformSourcePowerMeasurement), () =>
        {
            SetDefaultSuiteSettings();
            Suite.SourceMode = SourceMode.ContinuousWaveMode;
            Suite.DeviceConfiguration.SourceOn = isSourceOn;
            Suite.ConfigureSweep(new FrequencySweepSettings(frequency));
            var sourceAttenuator = ToSourceAttenuator(attenuator1, attenuator2);
            MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling = definition =>
            {
                if (definition is not Bode500CommandDefinition bode500Definition) return;
                bode500Definition.SourceAttenuator = sourceAttenuator;
                bode500Definition.SourceDdsDacSignalLevel = NominalDacLevel;
                LogCommandDefinition(nameof(PerformSourcePowerMeasurement) + "!", definition);
            };
            Execute(nameof(PerformSourcePowerMeasurement));
        });
    }


    #endregion

    #region Detector offset

    /// <summary>
    /// Detector values of both channels with the source off. On failure the offsets found before
    /// are returned.
    /// </summary>
    public override (int ch1Offset, int ch2Offset) PerformDetectorOffsetCalibration()
    {
        var offsets = ((int)MemoryMapping.DetectorOffsetCh1, (int)MemoryMapping.DetectorOffsetCh2);
        RunStep(nameof(PerformDetectorOffsetCalibration), () =>
        {
            SetDefaultSuiteSettings();
            Suite.DeviceConfiguration.SourceOn = false;
            Suite.ConfigureSweep(new FrequencySweepSettings(1000));
            var task = Execute(nameof(PerformDetectorOffsetCalibration)).Values.Single();
            offsets = (task.DetectorValueChannel1, task.DetectorValueChannel2);
        });
        return offsets;
    }

    #endregion

    #region Attenuators and gain/phase

    protected override Dictionary<double, Complex> MeasureInputAttenuator(Channel channel, bool internalPath = false)
    {
        SetDefaultSuiteSettings();
        return MeasureInputAttenuator(channel, Apply20DecibelInputAttenuator, internalPath);
    }

    protected override Dictionary<double, Complex> MeasureDirectPathAttenuator(Channel channel)
    {
        SetDefaultSuiteSettings();
        return MeasureInputAttenuator(channel, ApplyDirectLinearPathAttenuator, false, MemoryMapping.LinearPathCalibrationFrequencies);
    }

    protected override void ApplyDirectLinearPathAttenuator(Channel channel)
    {
        if (channel == Channel.Channel1)
            Suite.DeviceConfiguration.Channel1Linear = true;
        else
            Suite.DeviceConfiguration.Channel2Linear = true;
    }

    /// <summary>
    /// Gain/phase of the external path, divided by the values of the calibration adapter; with
    /// <paramref name="optimizeDelay"/> the delay is taken out of the values and kept apart.
    /// </summary>
    public override void PerformGainPhaseCalibration(bool optimizeDelay = false, Func<double, Complex> calibrationAdapterCorrection = null)
    {
        RunStep(nameof(PerformGainPhaseCalibration), () =>
        {
            var delay = MeasureCorrectedGainPhase(false, optimizeDelay, calibrationAdapterCorrection, MemoryMapping.GainPhaseCorrectionValues);
            if (delay is { } externalDelay)
                MemoryMapping.GainCorrectionDelay = externalDelay;
            OnGainPhaseCalibrationPerformed(this, new FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>(MemoryMapping.ChangedFlashAddresses, MemoryMapping.GainPhaseCorrectionValues));
        });
    }

    /// <summary> Gain/phase against the internal reference, like <see cref="PerformGainPhaseCalibration"/> </summary>
    public void PerformGainPhaseInternalCalibration(bool optimizeDelay, Func<double, Complex> calibrationAdapterCorrection = null)
    {
        RunStep(nameof(PerformGainPhaseInternalCalibration), () =>
        {
            var delay = MeasureCorrectedGainPhase(true, optimizeDelay, calibrationAdapterCorrection, MemoryMapping.GainPhaseInternalCorrectionValues);
            if (delay is { } internalDelay)
                MemoryMapping.GainCorrectionInternalDelay = internalDelay;
            OnGainPhaseInternalCalibrationPerformed(this, new FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>(MemoryMapping.ChangedFlashAddresses, MemoryMapping.GainPhaseInternalCorrectionValues));
        });
    }

    protected override Dictionary<double, Complex> MeasureGainPhaseCalibration(bool internalRef = false)
    {
        SetDefaultSuiteSettings();
        MeasurementTaskHandler.DeviceCalibratorSettings.SkipDeviceCalibration = true;
        Suite.ChangeMeasurementMode(internalRef ? MeasurementMode.GainPhaseInternal : MeasurementMode.GainPhase, true);
        Suite.ConfigureCustomSweep(internalRef ? MemoryMapping.GainPhaseInternalCalibrationFrequencies : MemoryMapping.GainPhaseCalibrationFrequencies);
        return Execute(nameof(MeasureGainPhaseCalibration)).ToDictionary(kv => kv.Key, kv => kv.Value.Result);
    }


    #endregion

    #region Impedance

    /// <summary>
    /// Measures the standard connected for <paramref name="calibrationType"/> (open, short, load or
    /// thru) at the impedance calibration frequencies with both channels on the impedance bridge,
    /// uncorrected.
    /// </summary>
    public Dictionary<double, Complex> PerformImpedanceExternalCalibration(CalibrationType calibrationType)
    {
        var target = calibrationType switch
        {
            CalibrationType.Open => ExternalElementsImpedanceCalibrationOpen,
            CalibrationType.Short => ExternalElementsImpedanceCalibrationShort,
            CalibrationType.Load => ExternalElementsImpedanceCalibrationLoad,
            CalibrationType.Thru => (IDictionary<double, Complex>)externalElementsImpedanceCalibrationThru,
            _ => throw new NotSupportedException(calibrationType.ToString())
        };

        var measured = new Dictionary<double, Complex>();
        RunStep(nameof(PerformImpedanceExternalCalibration), () =>
        {
            SetDefaultSuiteSettings();
            MeasurementTaskHandler.DeviceCalibratorSettings.SkipDeviceCalibration = true;
            Suite.DeviceConfiguration.ForceChannel1ImpedanceBridge = calibrationType != CalibrationType.Thru;
            Suite.DeviceConfiguration.ForceChannel2ImpedanceBridge = calibrationType != CalibrationType.Thru;
            Suite.ConfigureCustomSweep(MemoryMapping.ImpedanceCalibrationFrequencies);
            measured = Execute(nameof(PerformImpedanceExternalCalibration) + $"-{calibrationType}").ToDictionary(kv => kv.Key, kv => kv.Value.Result);
            target.Clear();
            foreach (var value in measured)
                target[value.Key] = value.Value;
        });
        return measured;
    }

    /// <summary>
    /// Solves the error model of the impedance bridge, m = x0 + r·x1 + m·r·x2, at each frequency from
    /// the measured open, short and load standards and their reference reflection factors r (the
    /// short as the negative open); a measured thru normalizes the measured values first. The
    /// device corrects with α = x1, the reflection factor RR = −x0/x1 and RF = x2.
    /// </summary>
    public (Dictionary<double, Complex> alpha, Dictionary<double, Complex> rr, Dictionary<double, Complex> rf) PerformImpedanceExternalCalculation()
    {
        var alpha = new Dictionary<double, Complex>();
        var rr = new Dictionary<double, Complex>();
        var rf = new Dictionary<double, Complex>();
        RunStep(nameof(PerformImpedanceExternalCalculation), () =>
        {
            // Nothing to solve until open, short and load are all measured (the SCPI step calculates after each standard).
            if (new[] { ExternalElementsImpedanceCalibrationOpen, ExternalElementsImpedanceCalibrationShort, ExternalElementsImpedanceCalibrationLoad }.Any(measured => measured.Count == 0))
                return;
            var standard = ImpedanceReferenceStandard ?? ReferenceStandardFactory.CreateStandard(1);
            foreach (var frequency in MemoryMapping.ImpedanceCalibrationFrequencies)
            {
                var (s21Reference, s11Reference, loadReference) = standard.CalculateReferenceValues(frequency);
                var thru = externalElementsImpedanceCalibrationThru.TryGetValue(frequency, out var measuredThru) ? measuredThru / s21Reference : Complex.One;
                var standards = new[]
                {
                    (Measured: ExternalElementsImpedanceCalibrationOpen[frequency] / thru, Reference: s11Reference),
                    (Measured: ExternalElementsImpedanceCalibrationShort[frequency] / thru, Reference: -s11Reference),
                    (Measured: ExternalElementsImpedanceCalibrationLoad[frequency] / thru, Reference: loadReference)
                };
                var lhs = Matrix<Complex>.Build.DenseOfRowArrays(standards.Select(s => new[] { Complex.One, s.Reference, s.Measured * s.Reference }));
                var rhs = Vector.Build.DenseOfEnumerable(standards.Select(s => s.Measured));
                var x = lhs.Solve(rhs);
                if (x.Any(value => !double.IsFinite(value.Real) || !double.IsFinite(value.Imaginary)) || x[1] == Complex.Zero)
                    throw new InvalidOperationException($"The measured standards do not determine the impedance correction at {frequency} Hz.");

                alpha[frequency] = x[1];
                rr[frequency] = -x[0] / x[1];
                rf[frequency] = x[2];
            }
        });
        return (alpha, rr, rf);
    }

    #endregion

    #region AC high-pass

    /// <summary> Time constants of the AC coupling of both channels, kept in the mapping </summary>
    public Dictionary<Channel, double> PerformAcInputTimeMeasurement(double measureFrequency = 5.0)
    {
        var timeConstants = new Dictionary<Channel, double>();
        RunStep(nameof(PerformAcInputTimeMeasurement), () =>
        {
            SetDefaultSuiteSettings();
            timeConstants = MeasureAcInputTime(measureFrequency, directCoupling =>
            {
                Suite.DeviceConfiguration.Channel1DC = directCoupling;
                Suite.DeviceConfiguration.Channel2DC = directCoupling;
            });
            MemoryMapping.ACInputTimeCh1 = timeConstants[Channel.Channel1];
            MemoryMapping.ACInputTimeCh2 = timeConstants[Channel.Channel2];
        });
        return timeConstants;
    }

    #endregion

    #region Channel gain

    /// <summary> Conversion factors are found for the external inputs and the internal (bridge) path </summary>
    protected override List<MeasurementMode> ConversionFactorModes => [MeasurementMode.External, MeasurementMode.Internal];

    /// <summary>
    /// Measures both channels uncorrected at <paramref name="frequency"/> with the source set as by
    /// <see cref="PerformSourcePowerMeasurement(double, double, double, bool)"/> (the attenuators in
    /// <paramref name="sourceOptions"/>); the factor of a channel turns its measured magnitude into
    /// the level measured outside: the channel levels on the external inputs, the source level on
    /// the internal path.
    /// </summary>
    protected override (double channel1, double channel2) CalculateConversionFactor(
        MeasurementMode mode, MeasurementAlgorithm alg, double levelSource, double levelCh1, double levelCh2, double frequency, params double[] sourceOptions)
    {
        SetDefaultSuiteSettings();
        MeasurementTaskHandler.DeviceCalibratorSettings.SkipDeviceCalibration = true;
        var internalPath = mode == MeasurementMode.Internal;
        Suite.DeviceConfiguration.ForceChannel1ImpedanceBridge = internalPath;
        Suite.DeviceConfiguration.ForceChannel2ImpedanceBridge = internalPath;
        Suite.ConfigureSweep(new FrequencySweepSettings(frequency));
        var sourceAttenuator = sourceOptions.Length > 1 ? ToSourceAttenuator(sourceOptions[0], sourceOptions[1]) : Bode500SourceAttenuator.NoAttenuation;
        MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling = definition =>
        {
            if (definition is not Bode500CommandDefinition bode500Definition) return;
            bode500Definition.SourceAttenuator = sourceAttenuator;
            bode500Definition.SourceDdsDacSignalLevel = NominalDacLevel;
        };

        InitializeFiltersCalculateConversionFactor();
        try
        {
            var task = Execute(nameof(CalculateConversionFactor) + $"-{mode}").Values.Single();
            return internalPath
                ? (levelSource / task.ValueChannel1.Magnitude, levelSource / task.ValueChannel2.Magnitude)
                : (levelCh1 / task.ValueChannel1.Magnitude, levelCh2 / task.ValueChannel2.Magnitude);
        }
        finally
        {
            CleanUpFiltersForCalculateConversionFactor();
        }
    }

    /// <summary> The Bode 500 measures its channel gains through the conversion factors </summary>
    public double MeasureAfChannelGain(Channel channel, double frequency, bool useOwnSource = false) => throw new NotSupportedException();

    public double MeasureRfChannelGain(Channel channel, double frequency, bool useOwnSource = false) => throw new NotSupportedException();

    /// <summary> The Bode 500 has no calibration reference voltage </summary>
    public Dictionary<Channel, Tuple<double, double>> MeasureInternalCalReferenceVoltage() => throw new NotSupportedException();

    public double MeasureExternalCalReferenceVoltage(Channel channel) => throw new NotSupportedException();

    #endregion

    #region DC compensation

    /// <summary> Output level code of the source DC measurement at <paramref name="frequency"/> with the default offsets </summary>
    public override ushort MeasureDcCalibrationOffset(double frequency) =>
        Bode500CalibrationHelper.MeasureNOut((IEngine<IEmbeddedDevice>)Engine, ToDdsWord(frequency));

    /// <summary>
    /// Finds the three offsets of the source DC compensation from the output voltage (zero code
    /// <paramref name="nZ"/>): offset 1 follows the DAC level as base + DAC level · coefficient.
    /// </summary>
    public override void PerformDcCalibration(double frequency, uint nZ)
    {
        RunStep(nameof(PerformDcCalibration), () =>
        {
            var (n1, n2, n3, offset2, offset3) = Bode500CalibrationHelper.PerformDcCalibration((IEngine<IEmbeddedDevice>)Engine, ToDdsWord(frequency), (int)nZ);
            MemoryMapping.DcCorrectionValues[DcCalibrationValue.Offset1Base].ComplexValue = -n1 / n2;
            MemoryMapping.DcCorrectionValues[DcCalibrationValue.Offset1DdsCoeff].ComplexValue = -n3 / n2;
            MemoryMapping.DcCorrectionValues[DcCalibrationValue.Offset2].ComplexValue = offset2;
            MemoryMapping.DcCorrectionValues[DcCalibrationValue.Offset3].ComplexValue = offset3;
        });
    }

    /// <summary>
    /// For each output level of the fine adjustment: sets the level with the found offsets, measures
    /// the output voltage and its slope over offset 3, and keeps the change of offset 3 that brings
    /// the voltage to zero.
    /// </summary>
    public override void PerformDcCalibrationFineAdjustment(double frequency, uint nZ)
    {
        RunStep(nameof(PerformDcCalibrationFineAdjustment), () =>
        {
            var engine = (IEngine<IEmbeddedDevice>)Engine;
            var offsets = MemoryMapping.DcCorrectionValues;
            foreach (var entry in MemoryMapping.DcCorrectionFineAdjustmentValues)
            {
                var definition = Bode500CalibrationHelper.CreateDcCalibrationDefaultCommandDefinition(ToDdsWord(frequency));
                Bode500CalibrationHelper.SetOutputLevel(definition, DeviceCalibration, entry.Parameter, 0, true, (d, fsc) =>
                {
                    d.Offset1Correction = (ushort)Math.Round(offsets[DcCalibrationValue.Offset1Base].ComplexValue.Real + fsc * offsets[DcCalibrationValue.Offset1DdsCoeff].ComplexValue.Real, 0);
                    d.Offset2Correction = (ushort)offsets[DcCalibrationValue.Offset2].ComplexValue.Real;
                    d.Offset3Correction = (ushort)offsets[DcCalibrationValue.Offset3].ComplexValue.Real;
                });
                var vOut = Bode500CalibrationHelper.CalculateVOut(Bode500CalibrationHelper.MeasureNOut(engine, definition), (int)nZ);
                definition.Offset3Correction += FineAdjustmentStep;
                var slope = (Bode500CalibrationHelper.CalculateVOut(Bode500CalibrationHelper.MeasureNOut(engine, definition), (int)nZ) - vOut) / FineAdjustmentStep;
                if (slope == 0)
                    throw new InvalidOperationException($"The output voltage does not follow offset 3 at {entry.Parameter} dBm.");
                entry.ComplexValue = Math.Round(-vOut / slope, 0);
            }
        });
    }

    #endregion

    #region Routines

    protected override void SetDefaultSuiteSettings()
    {
        base.SetDefaultSuiteSettings();
        Suite.ChangeMeasurementMode(MeasurementMode.GainPhase, true);
        var configuration = Suite.DeviceConfiguration;
        configuration.Attenuation[Channel.Channel1] = Attenuation.None;
        configuration.Attenuation[Channel.Channel2] = Attenuation.None;
        configuration.Termination[Channel.Channel1] = Termination.Ohm50;
        configuration.Termination[Channel.Channel2] = Termination.Ohm50;
        configuration.SourceOn = true;
        configuration.Channel1DC = false;
        configuration.Channel2DC = false;
        configuration.Channel1Linear = false;
        configuration.Channel2Linear = false;
        configuration.ForceChannel1ImpedanceBridge = null;
        configuration.ForceChannel2ImpedanceBridge = null;
    }

    /// <summary> Runs the suite once; the tasks measured, by frequency </summary>
    private Dictionary<double, MeasurementTask> Execute(string prefix)
    {
        LogSuiteConfiguration(prefix);
        if (!Suite.Execute(ExecutionMode.Synchronous))
            throw new InvalidOperationException($"Execute Suite returned false!");
        return Suite.Results.ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary> Both source attenuator chains from their attenuation in dB, in steps of 0.5 dB </summary>
    private static Bode500SourceAttenuator ToSourceAttenuator(double attenuator1, double attenuator2) =>
        (Bode500SourceAttenuator)((ushort)Math.Round(attenuator1 / SourceAttenuatorStep) | ((ushort)Math.Round(attenuator2 / SourceAttenuatorStep) << 6));

    /// <summary>
    /// Stands for the 0 Hz key of a table: the lowest frequency of the calibrator's list is the table's
    /// first key when synchronizing, and the Bode 500 tables go down to 10 Hz; 5 Hz is the lowest
    /// frequency the calibrator measures (the AC high-pass).
    /// </summary>
    protected override double ZeroFrequencyCorrection => 5.0;

    /// <summary> The frequencies once each, a first one of 0 Hz replaced by the lowest measurable one </summary>
    private List<double> Measurable(IEnumerable<double> frequencies)
    {
        var list = frequencies.Distinct().ToList();
        return list.FirstOrDefault() == 0 ? list.ToList(ZeroFrequencyCorrection).Distinct().ToList() : list;
    }

    /// <summary> The 48-bit DDS word of <paramref name="frequency"/> </summary>
    private ulong ToDdsWord(double frequency) => Convert.ToUInt64(Math.Pow(2, 48) * frequency / DeviceCalibration.fDds);

    #endregion

    #region ICalibrator Explicit

    void ICalibrator.PerformDirectPathAttenuatorCalibration() => PerformDirectPathAttenuatorCalibration();

    #endregion
}
