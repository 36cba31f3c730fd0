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
using SolbeLor.BaseCalibrator.SingleBoardTests;
using SolbeLor.FRAnalyzer.Calibrator.MemoryMapping;
using SolbeLor.FRAnalyzer.Engine.Default;
using SolbeLor.FRAnalyzer.MidLayer;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.FRAnalyzer.Calibrator;

/// <summary>
/// Device calibrator.
/// </summary>
internal sealed class FRAnalyzerCalibrator
    : DeviceCalibratorBase<FRAnalyzerDeviceConfiguration, FRAnalyzerMemoryMapping, FRAnalyzerMeasurementTask,
        FRAnalyzerMeasurementTaskHandler, FRAnalyzerMeasurementSuite, Complex>, ICalibrator
{
    /// <summary>
    /// Backing field for ImpedanceReferenceStandard; assigned only through its setter so changes
    /// raise PropertyChanged.
    /// </summary>
    private IReferenceStandard impedanceReferenceStandard;

    /// <summary>
    /// Initializes a new instance of the <see cref="FRAnalyzerCalibrator"/> class.
    /// </summary>
    /// <param name="measurementTaskHandler">The measurement task handler object.</param>
    public FRAnalyzerCalibrator(FRAnalyzerMeasurementTaskHandler measurementTaskHandler) : base(measurementTaskHandler)
    {
        // The factory receives the handler and returns the calibration settings from this
        // assembly. This is registered before anything below reads
        // MeasurementTaskHandler.DeviceCalibration.
        measurementTaskHandler
            .ConfigureForCalibration(h => new FRAnalyzerCalibratorSettings(h));

        SingleBoardTest = new FRAnalyzerSingleBoardTest(MeasurementTaskHandler.Engine, this);

        MeasurementTask.ClearSamplesData = false;

        Suite = new FRAnalyzerMeasurementSuite(MeasurementTaskHandler) { CheckIsInitialized = false };
        // The AF and RF attenuator points are fixed here. The gain/phase and input attenuator
        // points are taken from the device calibration.
        MemoryMapping = new FRAnalyzerMemoryMapping(MeasurementTaskHandler.Engine)
        {
            AfAttenuatorCalibrationFrequencies = new List<double> { 70.0, 30000.0 },
            RfAttenuatorCalibrationFrequencies = new List<double> { 5e4, 3e7 },
            GainPhaseCalibrationFrequencies = MeasurementTaskHandler.DeviceCalibration.GainPhaseCalibrationFrequencies
                .ToList(),
            InputAttenuatorCalibrationFrequencies = MeasurementTaskHandler.DeviceCalibration.AttenuatorFrequencies
                .ToList(),
        };

        // ToList made a copy, so this changes only the mapping's list, not
        // DeviceCalibration.AttenuatorFrequencies. It throws if the device supplies no attenuator
        // frequencies. It runs before Initialize, so Initialize sees 70.0 as the first point.
        MemoryMapping.InputAttenuatorCalibrationFrequencies[0] = 70.0;
        MemoryMapping.Initialize();

        // These nominal values are used by the base calibration routines. The nominal control
        // voltage of 2.0 lies inside the 1.16 to 3.12 range.
        MaxPowerControlVoltage = 3.12;
        MinPowerControlVoltage = 1.16;
        ControlVoltageNominal = 2.0;
        DdsReferenceVoltageNominal = 1.25;
        PowerNominal = 23.0;
        InputAttenuatorNominalAttenuation = 20.0;
        AttenuatorNominalAttenuation = 10.0;

        // The nominal attenuation of each source attenuator step equals its step size.
        SourceAttenuator5dBNominalAttenuation = 5.0;
        SourceAttenuator10dBNominalAttenuation = 10.0;
        SourceAttenuator20dBNominalAttenuation = 20.0;

        // Called last, after the memory mapping and all nominal values are set up.
        ReadFlashDataFromDevice();
    }

    /// <summary>
    /// Read out the default settings.
    /// </summary>
    /// <param name="deviceRevision">Hardware revision.</param>
    /// <returns>Array with default settings.</returns>
    public byte[] ReadDefaultMemory(uint? deviceRevision)
    {
        // A null revision is passed through unchanged.
        return FRAnalyzerDefaultMemory.DefaultMemory(Engine, deviceRevision);
    }

    /// <summary>
    /// Holds the reference standard for impedance measurements.
    /// </summary>
    public IReferenceStandard ImpedanceReferenceStandard
    {
        get { return impedanceReferenceStandard; }
        set
        {
            // object.Equals treats two nulls as equal, so setting null twice raises no event.
            if (Equals(impedanceReferenceStandard, value)) return;
            impedanceReferenceStandard = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Exposes the live MemoryMapping instance, so callers see later changes.
    /// </summary>
    public MemoryMappingBase Results => MemoryMapping;

    public int HardwareRevision => MeasurementTaskHandler.HardwareRevision;

    public string SerialNumber => MeasurementTaskHandler.SerialNumber;

    public string BoardSerialNumber => MeasurementTaskHandler.Device.BoardSerialNumber;

    /// <summary>
    /// Reading any of these impedance collections throws, including reads by bindings or
    /// reflection.
    /// </summary>
    public ObservableDictionary<double, Complex> ExternalElementsImpedanceCalibrationOpen =>
        throw new NotSupportedException();

    public ObservableDictionary<double, Complex> ExternalElementsImpedanceCalibrationShort =>
        throw new NotSupportedException();

    public ObservableDictionary<double, Complex> ExternalElementsImpedanceCalibrationLoad =>
        throw new NotSupportedException();

    public ObservableDictionary<double, Complex> InternalElementsImpedanceCalibrationOpen =>
        throw new NotSupportedException();

    public ObservableDictionary<double, Complex> InternalElementsImpedanceCalibrationShort =>
        throw new NotSupportedException();

    public ObservableDictionary<double, Complex> InternalElementsImpedanceCalibrationLoad =>
        throw new NotSupportedException();

    public ISingleBoardTest SingleBoardTest { get; }


    /// <summary>
    /// Performs the DDS Clock Frequency Calibration.
    /// </summary>
    /// <param name="frequency">The frequency to use during measurement.</param>
    /// <param name="voltage">The voltage used during measurement.</param>
    /// <returns>The measured/calculated frequency.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when measurement result is outside of the expected range.</exception>
    public override double PerformDDSClockFrequencyMeasurement(double frequency, double voltage)
    {
        // Resets the suite to the defaults below (level 0.1, both channels at -20 dB) before the
        // base routine runs.
        SetDefaultSuiteSettings();
        double result = base.PerformDDSClockFrequencyMeasurement(frequency, voltage);
        return result;
    }

    /// <summary>
    /// ADC clock calibration is rejected on this device.
    /// </summary>
    public double PerformADCClockFrequencyMeasurement(double frequency, double measuredFrequency, double voltage)
    {
        throw new NotSupportedException();
    }


    /// <summary>
    /// Perform the source attenuator calibration.
    /// </summary>
    /// <param name="frequency">The frequency for calibration.</param>
    public override void PerformSourceAttenuatorCalibration(double frequency = 1e3)
    {
        SetDefaultSuiteSettings();
        // Both channels use -20 dB, the same as the defaults, for the base source attenuator
        // calibration.
        Suite.DeviceConfiguration.Attenuation[Channel.A] = Attenuation.Minus20dB;
        Suite.DeviceConfiguration.Attenuation[Channel.B] = Attenuation.Minus20dB;
        base.PerformSourceAttenuatorCalibration(frequency);
    }
    

    /// <summary>
    /// Executes the suite. Configures the AC source and execute the suite. The results are not written to the board
    /// nor to the MemoryMapping.
    /// </summary>
    /// <param name="minPower">
    /// If null, the nominal control voltage is used,
    /// otherwise, the minimum oder maximum control voltage is used.
    /// </param>
    /// <param name="frequency">The AC source frequency.</param>
    public override void PerformSourcePowerMeasurement(bool? minPower, double frequency = 1e3)
    {
        SetDefaultSuiteSettings();
        base.PerformSourcePowerMeasurement(minPower, frequency);
    }
    

    /// <summary>
    /// Performs the offset calibration for all channels!
    /// </summary>
    /// <returns>During calibration determined offset channel values.</returns>
    public override List<Tuple<double, double>> PerformOffsetCalibration()
    {
        SetDefaultSuiteSettings();
        return base.PerformOffsetCalibration();
    }
    
    protected override void MeasureAttenuator(Attenuator attenuator, IList<double> frequencies, bool internalPath = false)
    {
        SetDefaultSuiteSettings();
        // 0.3 × √2 ≈ 0.4243. This is set after SetDefaultSuiteSettings so it overrides the default
        // level of 0.1.
        Suite.DeviceConfiguration.SourceLevel = 3e-1*Math.Sqrt(2.0);
        base.MeasureAttenuator(attenuator, frequencies, internalPath);
    }

    /// <summary>
    /// Direct-path attenuators are not supported, so the base direct-path calibration reaches this
    /// throw.
    /// </summary>
    protected override Dictionary<double, Complex> MeasureDirectPathAttenuator(Channel channel)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Measures the input attenuator.
    /// </summary>
    /// <param name="channel">The active channel.</param>
    /// <param name="internalPath">Indicates the use of the internal path.</param>
    /// <returns>A Dictionary of double and Complex values.</returns>
    protected override Dictionary<double, Complex> MeasureInputAttenuator(Channel channel, bool internalPath = false)
    {
        SetDefaultSuiteSettings();
        // Same level as MeasureAttenuator: 0.3 × √2 ≈ 0.4243.
        Suite.DeviceConfiguration.SourceLevel = 3e-1*Math.Sqrt(2.0);
        // Calls the overload that takes the attenuator setter; this does not recurse.
        return MeasureInputAttenuator(channel, Apply20DecibelInputAttenuator, internalPath);
    }

    /// <summary>
    /// This method performs the gain and phase calibration. Since gain is a real value and no external,
    /// separate calibration is needed.
    /// </summary>
    /// <param name="optimizeDelay">Indicates whether a delay should be optimized (true) or not.</param>
    /// <param name="calibrationAdapterCorrection">Indicates whether a calibration adapter correction is needed.</param>
    public override void PerformGainPhaseCalibration(bool optimizeDelay = false, Func<double, Complex>? calibrationAdapterCorrection = null)
    {
        try
        {
            // A null result and a failed suite both raise InvalidOperationException. The catch
            // below turns that into a failed FlashCalibrationDoneEventArgs instead of propagating
            // it.
            var results = MeasureGainPhaseCalibration() 
                          ?? throw new InvalidOperationException("MeasureGainPhaseCalibration returned null!");

            // Every mapped frequency must be in results. A missing key throws
            // KeyNotFoundException, which the catch below does not handle.
            foreach (var frequency in MemoryMapping.GainPhaseCalibrationFrequencies)
                MemoryMapping.GainPhaseCorrectionValues[frequency].ComplexValue = results[frequency];

            // The gain/phase event fires first, then the general done event. Both carry the
            // changed flash addresses.
            OnGainPhaseCalibrationPerformed(this,
                new FlashCalibrationPerformedEventArgs<GainPhaseMemoryCollection<double>>(
                    MemoryMapping.ChangedFlashAddresses, MemoryMapping.GainPhaseCorrectionValues
                ));
            OnCalibrationPerformed(this,
                new FlashCalibrationDoneEventArgs(true, MemoryMapping.ChangedFlashAddresses));
        }
        catch (InvalidOperationException e)
        {
            Log.Write(() => e.Message ?? "", "DeviceCalibratorBase", LogLevel.Error, this, e);
            // On failure no changed addresses are reported, only the exception.
            OnCalibrationPerformed(this, new FlashCalibrationDoneEventArgs(false, null, e));
        }
    }
    
    public Dictionary<Channel, double> PerformAcInputTimeMeasurement(double measureFrequency = 5.0)
    {
        throw new NotSupportedException();
    }

    public Dictionary<double, Complex> PerformImpedanceExternalCalibration(CalibrationType calibrationType)
    {
        throw new NotSupportedException();
    }

    public void PerformGainPhaseInternalCalibration(bool optimizeDelay, Func<double, Complex>? calibrationAdapterCorrection = null)
    {
        throw new NotSupportedException();
    }

    public void PerformImpedanceInternalCalibration()
    {
        throw new NotSupportedException();
    }
    

    public Dictionary<Channel, Tuple<double, double>> MeasureInternalCalReferenceVoltage()
    {
        throw new NotSupportedException();
    }

    public override (
        (double Channel1, double Channel2) External,
        (double Channel1, double Channel2) Internal
        ) PerformCalculateConversionFactor(
            MeasurementAlgorithm algorithm,
            double levelSource, double levelCh1, double levelCh2,
            double frequency,
            params double[] sourceOptions
        )
    {
        throw new NotSupportedException();
    }

    public double MeasureExternalCalReferenceVoltage(Channel channel)
    {
        throw new NotSupportedException();
    }
    
    public void PerformAfChannelGainCalibration(Channel channel, IDictionary<double, double> sourcePowerCorrections)
    {
        throw new NotSupportedException();
    }
    
    public void PerformRfChannelGainCalibration(Channel channel, Dictionary<double, double> sourcePowerCorrections)
    {
        throw new NotSupportedException();
    }
    
    public double MeasureAfChannelGain(
        Channel channel,
        double frequency,
        bool useOwnSource = false
        )
    {
        throw new NotSupportedException();
    }

    public double MeasureRfChannelGain(
        Channel channel,
        double frequency,
        bool useOwnSource = false
        )
    {
        throw new NotSupportedException();
    }

    public Dictionary<CalibrationType, Dictionary<double, Complex>> PerformImpedanceCalculation(bool optimizeDelay = false)
    {
        throw new NotSupportedException();
    }
    
    public void CalculateAfChannelGainCalibration(Channel channel, List<double> frequencies, List<double> results,
        Dictionary<double, double> correctionValues)
    {
        throw new NotSupportedException();
    }

    public void CalculateRfChannelGainCalibration(Channel channel, List<double> frequencies, List<double> results,
        Dictionary<double, double> correctionValues)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Measures all frequency points for a suite-setup sweep in gain &amp; phase.
    /// The DDS should be already calibrated => e.g. 5.2.1 is not done.
    /// The counters should be already calibrated => e.g. 5.2.2  is not done.
    /// </summary>
    /// <returns>Returns a Dictionary where key is frequency and value is the gain and phase.</returns>
    protected override Dictionary<double, Complex> MeasureGainPhaseCalibration(bool internalRef = false)
    {
        SetDefaultSuiteSettings();

        // Attenuation is set after SetDefaultSuiteSettings, so it replaces the default -20 dB.
        Suite.DeviceConfiguration.Attenuation[Channel.A] = Attenuation.None;
        Suite.DeviceConfiguration.Attenuation[Channel.B] = Attenuation.None;

        // Overrides the default level of 0.1 with the ToVpp conversion of -7.0.
        Suite.DeviceConfiguration.SourceLevel = (-7.0).ToVpp();

        Suite.ConfigureCustomSweep(MemoryMapping.GainPhaseCalibrationFrequencies);

        LogSuiteConfiguration("MeasureGainPhaseCalibration (#1)");

        // This exception is the failure path that PerformGainPhaseCalibration catches.
        if (!Suite.Execute()) throw new InvalidOperationException("Execute Suite returned false!");

        // Keys come out in ascending frequency order.
        return Suite.GetComplexResults()
            .OrderBy(pair => pair.Key)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    public override (
        (double Channel1, double Channel2) External,
        (double Channel1, double Channel2) Internal
        ) PerformCalculateFrequencyResponseValue(
        double levelSource, double levelCh1, double levelCh2, double frequency, params double[] sourceOptions)
    {
        throw new NotSupportedException();
    }

    protected override void SetDefaultSuiteSettings()
    {
        // The base runs first so the values below take precedence over its defaults.
        base.SetDefaultSuiteSettings();
        Suite.DeviceConfiguration.SourceLevel = 1e-1;
        Suite.DeviceConfiguration.Attenuation[Channel.A] = Attenuation.Minus20dB;
        Suite.DeviceConfiguration.Attenuation[Channel.B] = Attenuation.Minus20dB;
    }

    #region ICalibrator Explicit

    /// <summary>
    /// Explicit ICalibrator members forward to the base implementations.
    /// </summary>
    void ICalibrator.ReadFlash()
    {
        ReadFlash();
    }

    void ICalibrator.WriteFlash()
    {
        WriteFlash();
    }

    void ICalibrator.PerformDirectPathAttenuatorCalibration()
    {
        // Forwards to the base routine. MeasureDirectPathAttenuator in this class throws
        // NotSupportedException.
        PerformDirectPathAttenuatorCalibration();
    }

    #endregion
}
