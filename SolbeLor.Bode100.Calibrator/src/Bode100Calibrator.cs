using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SolbeLor.BaseCalibrator;
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseCalibrator.Helper;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCalibrator.MemoryMapping;
using SolbeLor.BaseCalibrator.ReferenceStandards;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode100.Calibrator.MemoryMapping;
using SolbeLor.Bode100.Engine.Default;
using SolbeLor.Bode100.Engine.Interfaces;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.Bode100.Calibrator;

/// <summary>
/// Factory calibration of the Bode 100. The calibration values are kept in the flash image of the
/// device, mapped by the memory mapping of the hardware revision; the steps measure against the
/// default calibration of the revision.
/// </summary>
internal sealed class Bode100Calibrator
    : DeviceCalibratorBase<Bode100DeviceConfiguration, Bode100MemoryMappingBase, Bode100MeasurementTask,
        Bode100MeasurementTaskHandler, VnaMeasurementSuite<Bode100DeviceConfiguration>, MeasurementTask>, ICalibrator
{
    private IReferenceStandard impedanceReferenceStandard;

    public Bode100Calibrator(Bode100MeasurementTaskHandler measurementTaskHandler) : base(measurementTaskHandler)
    {
        measurementTaskHandler.ConfigureForCalibration(h => new Bode100CalibratorSettings(h));

        var isRevision1 = Engine is IBode100R1Engine || MeasurementTaskHandler.DeviceCalibration is Bode100R1DeviceCalibration;
        SingleBoardTest = isRevision1
            ? new Bode100R1SingleBoardTest(Engine, this)
            : new Bode100R2SingleBoardTest(Engine, this);

        // The offsets and DC levels are taken from the raw samples, which the tasks keep meanwhile.
        MeasurementTask.ClearSamplesData = false;

        Suite = new VnaMeasurementSuite<Bode100DeviceConfiguration>(MeasurementTaskHandler, MeasurementMode.GainPhase) { CheckIsInitialized = false };

        // The frequency lists are those of the device calibration; the first input attenuator
        // frequency (0 Hz) is measured at the lowest measurable frequency instead.
        var deviceCalibration = (Bode100DeviceCalibrationBase)MeasurementTaskHandler.DeviceCalibration;
        MemoryMapping = isRevision1 ? new Bode100R1MemoryMapping(Engine) : new Bode100R2MemoryMapping(Engine);
        MemoryMapping.GainPhaseCalibrationFrequencies = deviceCalibration.GainPhaseCalibrationFrequencies.ToList();
        MemoryMapping.InputAttenuatorCalibrationFrequencies = deviceCalibration.AttenuatorFrequencies.ToList(ZeroFrequencyCorrection);
        MemoryMapping.ImpedanceCalibrationFrequencies = deviceCalibration.ImpedanceCalibrationFrequencies.ToList();
        MemoryMapping.AfChannelCalibrationFrequencies = [0, deviceCalibration.AFGainLowDeviationFrequency, deviceCalibration.AFGainHighDeviationFrequency];
        MemoryMapping.RfChannelCalibrationFrequencies = [0, .. deviceCalibration.RFCalibrationFrequencies];
        MemoryMapping.AfAttenuatorCalibrationFrequencies = [ZeroFrequencyCorrection, deviceCalibration.PhaseShiftFrequencyForAFAttenuators];
        MemoryMapping.RfAttenuatorCalibrationFrequencies = [deviceCalibration.RFCalibrationFrequencies.First(), deviceCalibration.PhaseShiftFrequencyForRFAttenuators];
        MemoryMapping.Initialize();

        // Nominal values of the source (DDS reference, control voltage range, output power) and of
        // the attenuators, as the device calibration assumes them.
        MaxPowerControlVoltage = 3.12;
        MinPowerControlVoltage = 1.16;
        ControlVoltageNominal = 2.0;
        DdsReferenceVoltageNominal = 1.25;
        PowerNominal = 11.0;
        InputAttenuatorNominalAttenuation = 20.0;
        AttenuatorNominalAttenuation = 10.0;
        SourceAttenuator5dBNominalAttenuation = 5.0;
        SourceAttenuator10dBNominalAttenuation = 10.0;
        SourceAttenuator20dBNominalAttenuation = 20.0;

        ReadFlashDataFromDevice();
    }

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

    public byte[] ReadDefaultMemory(uint? deviceRevision) => Bode100DefaultMemory.DefaultMemory(Engine, deviceRevision);

    #region Clock and source

    public override double PerformDDSClockFrequencyMeasurement(double frequency, double voltage)
    {
        SetDefaultSuiteSettings();
        return base.PerformDDSClockFrequencyMeasurement(frequency, voltage);
    }

    /// <summary>
    /// The ADC clock of the Bode 100 follows its quartz like the DDS clock; its deviation from the
    /// measured frequency is found by the clock calibration itself.
    /// </summary>
    public double PerformADCClockFrequencyMeasurement(double frequency, double measuredFrequency, double voltage) => throw new NotSupportedException();

    public override void PerformSourceAttenuatorCalibration(double frequency = 1e3)
    {
        SetDefaultSuiteSettings();
        base.PerformSourceAttenuatorCalibration(frequency);
    }

    public override void PerformSourcePowerMeasurement(bool? minPower, double frequency = 1e3)
    {
        SetDefaultSuiteSettings();
        base.PerformSourcePowerMeasurement(minPower, frequency);
    }


    public override List<Tuple<double, double>> PerformOffsetCalibration()
    {
        SetDefaultSuiteSettings();
        return base.PerformOffsetCalibration();
    }

    #endregion

    #region Attenuators and gain/phase

    protected override void MeasureAttenuator(Attenuator attenuator, IList<double> frequencies, bool internalPath = false)
    {
        SetDefaultSuiteSettings();
        base.MeasureAttenuator(attenuator, frequencies, internalPath);
    }

    protected override Dictionary<double, Complex> MeasureInputAttenuator(Channel channel, bool internalPath = false)
    {
        SetDefaultSuiteSettings();
        return MeasureInputAttenuator(channel, Apply20DecibelInputAttenuator, internalPath);
    }

    /// <summary> The Bode 100 has no linear path </summary>
    protected override Dictionary<double, Complex> MeasureDirectPathAttenuator(Channel channel) => throw new NotSupportedException();

    /// <summary>
    /// Gain/phase against the external reference, divided by the values of the calibration
    /// adapter; with <paramref name="optimizeDelay"/> the delay is taken out and kept apart.
    /// </summary>
    public override void PerformGainPhaseCalibration(bool optimizeDelay = false, Func<double, Complex> calibrationAdapterCorrection = null)
    {
        RunStep(nameof(PerformGainPhaseCalibration), () =>
        {
            if (MeasureCorrectedGainPhase(false, optimizeDelay, calibrationAdapterCorrection, MemoryMapping.GainPhaseCorrectionValues) is { } delay)
                MemoryMapping.GainCorrectionDelay = delay;
            OnGainPhaseCalibrationPerformed(this, new FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>(MemoryMapping.ChangedFlashAddresses, MemoryMapping.GainPhaseCorrectionValues));
        });
    }

    /// <summary> Gain/phase against the internal reference, like <see cref="PerformGainPhaseCalibration"/> </summary>
    public void PerformGainPhaseInternalCalibration(bool optimizeDelay, Func<double, Complex> calibrationAdapterCorrection = null)
    {
        RunStep(nameof(PerformGainPhaseInternalCalibration), () =>
        {
            if (MeasureCorrectedGainPhase(true, optimizeDelay, calibrationAdapterCorrection, MemoryMapping.GainPhaseInternalCorrectionValues) is { } delay)
                MemoryMapping.GainCorrectionInternalDelay = delay;
            OnGainPhaseInternalCalibrationPerformed(this, new FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>(MemoryMapping.ChangedFlashAddresses, MemoryMapping.GainPhaseInternalCorrectionValues));
        });
    }

    /// <summary> Gain/phase at the calibration frequencies above 0 Hz, uncorrected </summary>
    protected override Dictionary<double, Complex> MeasureGainPhaseCalibration(bool internalRef = false)
    {
        SetDefaultSuiteSettings();
        MeasurementTaskHandler.DeviceCalibratorSettings.SkipDeviceCalibration = true;
        Suite.ChangeMeasurementMode(internalRef ? MeasurementMode.GainPhaseInternal : MeasurementMode.GainPhase, true);
        Suite.ConfigureCustomSweep(MemoryMapping.GainPhaseCalibrationFrequencies.Where(f => f > 0).ToList());
        LogSuiteConfiguration(nameof(MeasureGainPhaseCalibration));
        if (!Suite.Execute(ExecutionMode.Synchronous))
            throw new InvalidOperationException("Execute Suite returned false!");
        return Suite.GetComplexResults();
    }


    #endregion

    #region AC high-pass, reference voltage and channel gain

    /// <summary>
    /// Time constants of the AC coupling of both channels; the mapping keeps their deviation from
    /// the nominal time constants of the revision.
    /// </summary>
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
            var nominal = MeasurementTaskHandler.DeviceCalibration;
            MemoryMapping.ACInputTimeDeviationCh1 = timeConstants[Channel.Channel1] / nominal.ACInputTimeChannel1 - 1;
            MemoryMapping.ACInputTimeDeviationCh2 = timeConstants[Channel.Channel2] / nominal.ACInputTimeChannel2 - 1;
        });
        return timeConstants;
    }

    /// <summary>
    /// DC level of both channels (mean of the raw samples) with the internal calibration reference
    /// switched on and off, as (on, off).
    /// </summary>
    public Dictionary<Channel, Tuple<double, double>> MeasureInternalCalReferenceVoltage()
    {
        SetDefaultSuiteSettings();
        var on = MeasureDcLevels(nameof(MeasureInternalCalReferenceVoltage) + " on", true);
        var off = MeasureDcLevels(nameof(MeasureInternalCalReferenceVoltage) + " off", false);
        return new Dictionary<Channel, Tuple<double, double>>
        {
            [Channel.Channel1] = Tuple.Create(on.Channel1, off.Channel1),
            [Channel.Channel2] = Tuple.Create(on.Channel2, off.Channel2)
        };
    }

    /// <summary> DC level of <paramref name="channel"/> (mean of the raw samples) with the external reference connected </summary>
    public double MeasureExternalCalReferenceVoltage(Channel channel)
    {
        SetDefaultSuiteSettings();
        var levels = MeasureDcLevels(nameof(MeasureExternalCalReferenceVoltage), false);
        return channel == Channel.Channel1 ? levels.Channel1 : levels.Channel2;
    }

    /// <summary> Gain of <paramref name="channel"/> in dB at <paramref name="frequency"/> in the AF range </summary>
    public double MeasureAfChannelGain(Channel channel, double frequency, bool useOwnSource = false) => MeasureChannelGain(channel, frequency, useOwnSource);

    /// <summary> Gain of <paramref name="channel"/> in dB at <paramref name="frequency"/> in the RF range </summary>
    public double MeasureRfChannelGain(Channel channel, double frequency, bool useOwnSource = false) => MeasureChannelGain(channel, frequency, useOwnSource);

    /// <summary> Conversion factors are found for the external inputs </summary>
    protected override List<MeasurementMode> ConversionFactorModes => [MeasurementMode.External];

    /// <summary>
    /// The level given for a channel divided by the magnitude it measures uncorrected at
    /// <paramref name="frequency"/>, with the source at <paramref name="levelSource"/> dBm.
    /// </summary>
    protected override (double channel1, double channel2) CalculateConversionFactor(
        MeasurementMode mode, MeasurementAlgorithm alg, double levelSource, double levelCh1, double levelCh2, double frequency, params double[] sourceOptions)
    {
        var task = MeasureChannels(nameof(CalculateConversionFactor), frequency, true, levelSource);
        return (levelCh1 / task.ValueChannel1.Magnitude, levelCh2 / task.ValueChannel2.Magnitude);
    }

    private double MeasureChannelGain(Channel channel, double frequency, bool useOwnSource)
    {
        var task = MeasureChannels(nameof(MeasureChannelGain), frequency, useOwnSource, PowerNominal);
        return (channel == Channel.Channel1 ? task.ValueChannel1 : task.ValueChannel2).Magnitude.ToDB();
    }

    /// <summary>
    /// One uncorrected run at <paramref name="frequency"/>; the source is on at
    /// <paramref name="sourceLevel"/> dBm or, for a signal from outside, off.
    /// </summary>
    private MeasurementTask MeasureChannels(string prefix, double frequency, bool useOwnSource, double sourceLevel)
    {
        SetDefaultSuiteSettings();
        MeasurementTaskHandler.DeviceCalibratorSettings.SkipDeviceCalibration = true;
        Suite.DeviceConfiguration.SourceLevel = sourceLevel.ToVpp();
        Suite.ConfigureSweep(new FrequencySweepSettings(frequency));
        if (!useOwnSource)
        {
            MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling = definition =>
            {
                if (definition is null) return;
                definition.SourceDdsDacSignalLevel = 0;
            };
        }

        InitializeFiltersCalculateConversionFactor();
        try
        {
            return ExecuteForTask(prefix);
        }
        finally
        {
            CleanUpFiltersForCalculateConversionFactor();
        }
    }

    /// <summary> Mean of the raw samples of both channels, DC coupled and with the source off </summary>
    private (double Channel1, double Channel2) MeasureDcLevels(string prefix, bool calibrationReference)
    {
        Suite.ConfigureSweep(new FrequencySweepSettings(1000));
        Suite.DeviceConfiguration.Channel1DC = true;
        Suite.DeviceConfiguration.Channel2DC = true;
        Suite.DeviceConfiguration.CalibrationDC = calibrationReference;
        MeasurementTaskHandler.DeviceCalibratorSettings.SettingsOverruling = definition =>
        {
            if (definition is null) return;
            definition.SourceDdsDacSignalLevel = 0;
        };
        var task = ExecuteForTask(prefix);
        var samples = ToSamples(task, task.RequestedSamplesCount);
        return (samples.Average(s => s.amplitude), samples.Average(s => s.phase));
    }

    #endregion

    #region Routines

    protected override void SetDefaultSuiteSettings()
    {
        base.SetDefaultSuiteSettings();
        Suite.ChangeMeasurementMode(MeasurementMode.GainPhase, true);
        Suite.DeviceConfiguration.SourceLevel = 1e-1;
        Suite.DeviceConfiguration.Attenuation[Channel.Channel1] = Attenuation.Minus20dB;
        Suite.DeviceConfiguration.Attenuation[Channel.Channel2] = Attenuation.Minus20dB;
        Suite.DeviceConfiguration.Channel1DC = false;
        Suite.DeviceConfiguration.Channel2DC = false;
        Suite.DeviceConfiguration.CalibrationDC = false;
    }

    #endregion

    protected override void Dispose(bool disposing)
    {
        MeasurementTask.ClearSamplesData = true;
        base.Dispose(disposing);
    }

    #region ICalibrator Explicit

    void ICalibrator.PerformDirectPathAttenuatorCalibration() => PerformDirectPathAttenuatorCalibration();

    #endregion
}
