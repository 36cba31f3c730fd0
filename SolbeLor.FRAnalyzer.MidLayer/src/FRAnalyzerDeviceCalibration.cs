/*
 * Decodes a calibration flash image for the frequency response analyzer and uses it to program and
 * correct measurements. LoadFromFlashImage reads the hardware revision, min/max limits, deviation
 * bytes, ADC overload and offset words and attenuator tables, and stores frequency-keyed
 * correction dictionaries. It then derives the clock-based values in PrepareBaseValues. Later,
 * CalibrateSource turns a requested frequency into 32-bit DDS tuning words and sets the output
 * level. ApplyDeviceCalibration adjusts a task's complex result with the stored gain-phase
 * corrections and attenuator phase terms. The derived fields stay zero until a load succeeds, so a
 * load must come before either call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.FRAnalyzer.Engine;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.FRAnalyzer.MidLayer {

  internal class FRAnalyzerDeviceCalibration : DeviceCalibrationBase {

    /// <summary>
    /// 2^32 is the scale of the 32-bit DDS tuning word: tuning word = round(frequency * 2^32 /
    /// clock).
    /// </summary>
    private static readonly double TwoTimes32 = Math.Pow(2, 32);
    /// <summary>
    /// Shared, mutable list of the 37 gain-phase calibration points. GetGainPhaseValues reads flash
    /// entries in this order, so reordering or adding values shifts every later entry. 30000 and
    /// 30000.000001 are separate dictionary keys, each with its own entry.
    /// </summary>
    internal static readonly List<double> FRAnalyzerCalibrationFrequenciesList = new List<double> { 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 7000, 10000, 15000, 20000, 30000, 30000.000001, 50000, 70000, 100000, 150000, 200000, 300000, 500000, 700000, 1000_000, 1500000, 2000000, 3000000, 5000000, 7000000, 10000000, 15000000, 20000000, 25000000, 30000000 };

    /// <summary>
    /// 29 attenuator frequency points starting at 0 Hz, copied into AttenuatorFrequencies by
    /// DefineAttenuatorFrequencies.
    /// </summary>
    private readonly double[] attenuatorFrequencies = { 0,
                                                        1_000, 2_000, 3_000, 5_000,
                                                        7_000, 10_000, 15_000, 20_000,
                                                        30_000, 50_000, 70_000,
                                                        100_000, 150_000, 200_000, 300_000,
                                                        500_000, 700_000, 1_000_000,
                                                        1_500_000, 2_000_000, 3_000_000,
                                                        5_000_000, 7_000_000, 10_000_000,
                                                        15_000_000, 20_000_000, 25_000_000, 30_000_000 };

    private int hardwareRevision;
    private double quartzFrequency;
    private string serialNumber;
    /// <summary>
    /// Ratios between 2^32 and fQ or fDds, precomputed by PrepareBaseValues so each DDS conversion
    /// multiplies instead of dividing. All of them remain 0 until then.
    /// </summary>
    private double fQDividedByTwoTimes32;
    private double twoTimes32DividedByFq;
    private double fDdsDividedByTwoTimes32;
    private double twoTimes32DividedByFDds;
    private double ddsFrequency;
    private double adcSamplingFrequency;

    /// <summary>
    /// Takes only the low nibble of byte 1, so 0x3A gives revision 10. It is virtual so a subclass
    /// can read the revision differently.
    /// </summary>
    internal virtual void ReadHardwareRevision(ReadOnlySpan<byte> flash) {
      HardwareRevision = flash[1] & 0x0F;
    }

    /// <summary>
    /// The setters in this class raise PropertyChanged only when the value actually changes.
    /// </summary>
    public int HardwareRevision {
      get => hardwareRevision;
      protected set {
        if (hardwareRevision == value)
          return;

        hardwareRevision = value;
        OnPropertyChanged(nameof(HardwareRevision));
      }
    }


    public override List<double> CalibrationFrequencies => FRAnalyzerCalibrationFrequenciesList;

    public override DateTime FactoryCalibrationDate => default;

    [ExcludeFromCodeCoverage]
    public override double fQ {
      get => quartzFrequency;

      protected set {
        if (quartzFrequency == value)
          return;

        quartzFrequency = value;
        OnPropertyChanged(nameof(fQ));
      }
    }

    public override double MaxAFFrequency => CommonFRAnalyzerDefinitions.MaxAFFrequency;
    public override double MinRFFrequency => CommonFRAnalyzerDefinitions.MinRFFrequency;

    public override ReceiverBandwidth MaxSwitchoverRangeBandwidth => (ReceiverBandwidth) CommonFRAnalyzerDefinitions.MaxSwitchoverRangeBandwidth;

    public override ReceiverBandwidth MaxBandwidth => (ReceiverBandwidth) 3000000;

    public override string SerialNumber {
      get => serialNumber;

      set {
        if (string.Equals(serialNumber, value, StringComparison.Ordinal))
          return;

        serialNumber = value;
        OnPropertyChanged(nameof(SerialNumber));
      }
    }

    protected internal override double fDds {
      get => ddsFrequency;

      protected set {
        if (ddsFrequency == value)
          return;

        ddsFrequency = value;
        OnPropertyChanged(nameof(fDds));
      }
    }

    [ExcludeFromCodeCoverage]
    protected internal override double fSAdc {
      get => adcSamplingFrequency;

      protected set {
        if (adcSamplingFrequency == value)
          return;

        adcSamplingFrequency = value;
        OnPropertyChanged(nameof(fSAdc));
      }
    }

#pragma warning disable 1591
    /// <summary>
    /// Fixed values of 30 MHz for the RF attenuators and 30 kHz for the AF attenuators; they are
    /// not read from flash.
    /// </summary>
    internal override double PhaseShiftFrequencyForRFAttenuators { get; } = 30e6;

    internal override double PhaseShiftFrequencyForAFAttenuators { get; } = 30e3;
#pragma warning restore 1591

    /// <summary>
    /// This device has no AC input time values, so reading or writing either property throws.
    /// </summary>
    protected internal override double ACInputTimeChannel1 { get => throw new NotSupportedException(); protected set => throw new NotSupportedException(); }

    protected internal override double ACInputTimeChannel2 { get => throw new NotSupportedException(); protected set => throw new NotSupportedException(); }

    protected override void DefineAttenuatorFrequencies() {
      AttenuatorFrequencies = attenuatorFrequencies.ToImmutableList();
    }

    /// <summary>
    /// Gain-phase points reuse the same 37-entry list as CalibrationFrequencies, taken as an
    /// immutable copy.
    /// </summary>
    protected override void DefineGainPhaseCalibrationFrequencies() {
      GainPhaseCalibrationFrequencies = CalibrationFrequencies.ToImmutableList();
    }

    /// <summary>
    /// Passes the current fSAdc, which is 0 if no flash image has been loaded yet.
    /// </summary>
    internal override FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration setup,
                                                                   IEnumerable<ISamplesProcessor> filterQueue) {
      return new FRAnalyzerFrequencyConfiguration(setup, filterQueue, fSAdc);
    }

    /// <summary>
    /// Must run after ReadSourceDeviationValues, because every value here is a nominal value plus
    /// the deviation read from flash.
    /// </summary>
    protected void PrepareBaseValues() {
      // Frequency deviation is in 1e-5 steps. A byte of -3 gives fQ = 25 MHz * (1 - 3e-5) =
      // 24,999,250 Hz, so fSAdc ≈ 97,653.3 Hz and fDds = 149,995,500 Hz.
      fQ = 25.MHz() * (1 + DeviationValues[Deviation.Frequency] * 1e-5);
      fSAdc = fQ / 256;
      fDds = fQ * 6;
      // The dB values add an offset to their nominal value. VRefDds1 instead applies a relative
      // factor to 1.25, so a byte of 20 gives 1.25 * 1.02 = 1.275.
      D5dB = 5 + DeviationValues[Deviation.D5dB];
      D10dB = 10 + DeviationValues[Deviation.D10dB];
      D20dB = 20 + DeviationValues[Deviation.D20dB];
      VRefDds1 = 1.25 * (1 + DeviationValues[Deviation.VRefDds1]);
      PNom = 23 + DeviationValues[Deviation.PNom];
      fQDividedByTwoTimes32 = fQ / TwoTimes32;
      fDdsDividedByTwoTimes32 = fDds / TwoTimes32;
      twoTimes32DividedByFq = TwoTimes32 / fQ;
      twoTimes32DividedByFDds = TwoTimes32 / fDds;
    }

    /// <summary>
    /// Leaves every value at zero, so a flash image has to be loaded before the instance is used.
    /// </summary>
    internal FRAnalyzerDeviceCalibration() {}

    /// <summary>
    /// Throws ArgumentException when the image is rejected, which happens only when it is shorter
    /// than 484 bytes.
    /// </summary>
    public FRAnalyzerDeviceCalibration(ReadOnlySpan<byte> flash)
      : this() {
      if (!LoadFromFlashImage(flash))
        throw new ArgumentException(Exceptions.InvalidFlashData);
    }

    public bool LoadFromFlashImage (ReadOnlySpan<byte> flash) {
      // Short images are rejected before any state is changed.
      if (flash.Length < 484)
        return false;

      ReadHardwareRevision(flash);
      ReadMinMaxValues(flash);
      ReadSourceDeviationValues(flash);
      ReadAdcValues(flash);
      ReadAttenuatorDeviations(flash);

      // The two channel attenuator tables at offsets 80 and 208 and the source table at 336 each
      // become a frequency-keyed correction dictionary stored under their CalibrationType.
      SetCorrectionValues(CalibrationType.Channel1InputAttenuator,
                          GetAttenuatorValues(flash, 80, true));

      SetCorrectionValues(CalibrationType.Channel2InputAttenuator,
                          GetAttenuatorValues(flash, 208, false));

      SetCorrectionValues(CalibrationType.Source,
                          GetGainPhaseValues(flash, 336));

      // Runs last because it reads the DeviationValues filled in above.
      PrepareBaseValues();
      return true;
    }

    internal void ReadMinMaxValues(ReadOnlySpan<byte> flash) {
      // Byte 17 counts in 0.1 units and byte 18 in MHz, so a value of 150 in byte 18 gives a
      // MaxFrequency of 150 MHz.
      MinMaxValues[MinMaxValue.MaxSpan] = 0.1 * flash[17];
      MinMaxValues[MinMaxValue.MaxFrequency] = flash[18] * 1.MHz();
      // Byte 19 is the minimum voltage in 1 mV steps, byte 20 the maximum voltage in 0.1 V steps.
      MinMaxValues[MinMaxValue.Pmin] = (flash[19] * 1.mV()).ToDBm();
      MinMaxValues[MinMaxValue.Pmax] = (flash[20] * 0.1).ToDBm();
      MinMaxValues[MinMaxValue.MinSpan] = CommonDefinitions.MinSpan;
    }

    internal void ReadAttenuatorDeviations(ReadOnlySpan<byte> flash) {
      var offset = 48;
      ReadAttenuatorDeviations(flash, offset);
    }

    internal void ReadAdcValues(ReadOnlySpan<byte> flash) {
      // Each overload threshold is a little-endian 16-bit value placed in the upper half of a
      // 32-bit word. For example, 0x34 at byte 32 and 0x12 at byte 33 give 0x12340000.
      OverloadDefinitions[Overload.OverloadCh1Measure] = (uint) ((flash[33] << 24) + (flash[32] << 16));
      OverloadDefinitions[Overload.OverloadCh2Measure] = (uint) ((flash[35] << 24) + (flash[34] << 16));
      // The offset is a signed little-endian 16-bit value, with the high byte sign-extended,
      // scaled by 2^16 to match that layout. Bytes 0xFE, 0xFF give -2 * 65536 = -131072. Channel 2
      // reuses channel 1's offset.
      OffsetValues[Overload.OverloadCh1Measure] = (flash[36] + ((sbyte) flash[37] << 8)) * Math.Pow(2, 16);
      OffsetValues[Overload.OverloadCh2Measure] = OffsetValues[Overload.OverloadCh1Measure];

      // Trigger thresholds and the trigger offset follow the same layout at bytes 38 to 43.
      OverloadDefinitions[Overload.OverloadCh1Trigger] = (uint) ((flash[39] << 24) + (flash[38] << 16));
      OverloadDefinitions[Overload.OverloadCh2Trigger] = (uint) ((flash[41] << 24) + (flash[40] << 16));
      OffsetValues[Overload.OverloadCh1Trigger] = (flash[42] + ((sbyte) flash[43] << 8)) * Math.Pow(2, 16);
      OffsetValues[Overload.OverloadCh2Trigger] = OffsetValues[Overload.OverloadCh1Trigger];
    }

    internal void ReadSourceDeviationValues(ReadOnlySpan<byte> flash) {
      // All deviations are signed bytes. The frequency value stays in raw steps and is scaled in
      // PrepareBaseValues; the others are scaled here. For example, 0xF6 at byte 23 gives -0.10,
      // so D5dB = 4.9.
      DeviationValues[Deviation.Frequency] = (sbyte) flash[22];
      DeviationValues[Deviation.D5dB] = 0.01 * (sbyte) flash[23];
      DeviationValues[Deviation.D10dB] = 0.01 * (sbyte) flash[24];
      DeviationValues[Deviation.D20dB] = 0.01 * (sbyte) flash[25];
      DeviationValues[Deviation.VRefDds1] = 0.001 * (sbyte) flash[26];
      DeviationValues[Deviation.PNom] = 0.02 * (sbyte) flash[27];
    }

    /// <summary>
    /// Iterates CalibrationFrequencies in list order, passing offset by ref so ReadGainPhaseValue
    /// can move on to the next entry for each frequency.
    /// </summary>
    internal Dictionary<double, Complex> GetGainPhaseValues(ReadOnlySpan<byte> flash,
                                                          int offset) {
      var result = new Dictionary<double, Complex>();
      foreach (var frequency in CalibrationFrequencies) {
        result[frequency] = ReadGainPhaseValue(flash, ref offset, 0);
      }

      return result;
    }

    /// <summary>
    /// Accepts only FRAnalyzer command definitions. It registers itself on the task, then sets the
    /// output level before the DDS words.
    /// </summary>
    protected override void CalibrateSource(MeasurementTask task) {
      if (!(task.Definition is FRAnalyzerCommandDefinition))
        throw new ArgumentException(Exceptions.TaskNotFRAnalyzerTask);

      task.AppliedCalibrations.Add(this);

      var config = (FRAnalyzerCommandDefinition) task.Definition;

      SetOutputLevel(task.DeviceConfiguration, config);
      SetDdsFrequency(task, task.DeviceConfiguration, config);
    }

    protected override void ValidateOutputPower(double pOut) {
    }

    /// <summary>
    /// At or below the switchover frequency the source DDS is clocked from fQ; above it, the DDS is
    /// clocked from fDds with the multiplier flag set. The requested frequency is rounded to the
    /// nearest tuning word, and the frequency actually produced is stored as well.
    /// </summary>
    private void SetDdsFrequency(IMeasurementTask task,
                                 IReadOnlyDeviceConfiguration setup,
                                 IUsbChipCommandDefinition config) {
      var switchoverFrequency = CommonDefinitions.DdsMultiplierSwitchoverFrequency;
      var intermediateFrequency = task.FrequencyConfiguration.IntermediateFrequency;
      var frequency = setup.Frequency;

      uint ddsInput;
      double ddsOutput;

      if (frequency <= switchoverFrequency) {
        config.SourceDdsMultiplier = false;
        // For 1000 Hz with fQ = 25 MHz, 1000 * 2^32 / 25e6 ≈ 171798.69 rounds to 171799, giving an
        // actual output of about 1000.0018 Hz.
        ddsInput = Convert.ToUInt32(twoTimes32DividedByFq * frequency);
        ddsOutput = ddsInput * fQDividedByTwoTimes32;
      }
      else {
        config.SourceDdsMultiplier = true;
        ddsInput = Convert.ToUInt32(twoTimes32DividedByFDds * frequency);
        ddsOutput = ddsInput * fDdsDividedByTwoTimes32;

        // For heterodyne measurements the local oscillator is tuned to the actual source output
        // plus the intermediate frequency, rounded to a tuning word in the same way.
        if (task.FrequencyConfiguration.Algorithm == MeasurementAlgorithm.Heterodyne) {
          var ddsLoInput = Convert.ToUInt32(twoTimes32DividedByFDds * (ddsOutput + intermediateFrequency));
          var ddsLoOutput = ddsLoInput * fDdsDividedByTwoTimes32;
          config.LocalOscillatorDdsFrequency = ddsLoInput;
          config.LocalOscillatorDeviceFrequency = ddsLoOutput;
        }
        else {
          // Other algorithms load a fixed local oscillator tuning word and leave
          // LocalOscillatorDeviceFrequency unchanged.
          config.LocalOscillatorDdsFrequency = 2863;
        }
      }

      config.SourceDdsFrequency = ddsInput;
      config.SourceDeviceFrequency = ddsOutput;
    }

    /// <summary>
    /// Failed tasks are left untouched. The task is registered only once, even if CalibrateSource
    /// already added it, and each stored correction type is applied. Then the phase term of each
    /// switched-in 10 dB attenuator is removed, using its RF or AF entry according to
    /// MeasureRFSignals. Channel 1 terms divide the result and channel 2 terms multiply it.
    /// </summary>
    internal override void ApplyDeviceCalibration(MeasurementTask task) {
      if (task.State == MeasurementTaskState.Failed)
        return;

      if (!(task.Definition is FRAnalyzerCommandDefinition))
        throw new ArgumentException(Exceptions.TaskNotFRAnalyzerTask);

      if (!task.AppliedCalibrations.Contains(this))
        task.AppliedCalibrations.Add(this);

      foreach (var correction in CorrectionValues.Keys) {
        ApplyDeviceCalibration(task, correction);
      }

      var config = (FRAnalyzerCommandDefinition) task.Definition;

      if (config.Channel1Attenuator10dB1) {
        task.Result = task.Result / CorrectAttenuationPhase(config.MeasureRFSignals ? Attenuator.Channel1RFAttenuator1 : Attenuator.Channel1AFAttenuator1, task.DeviceConfiguration.Frequency);
      }

      if (config.Channel1Attenuator10dB2) {
        task.Result = task.Result / CorrectAttenuationPhase(config.MeasureRFSignals ? Attenuator.Channel1RFAttenuator2 : Attenuator.Channel1AFAttenuator2, task.DeviceConfiguration.Frequency);
      }

      if (config.Channel2Attenuator10dB1) {
        task.Result = task.Result * CorrectAttenuationPhase(config.MeasureRFSignals ? Attenuator.Channel2RFAttenuator1 : Attenuator.Channel2AFAttenuator1, task.DeviceConfiguration.Frequency);
      }

      if (config.Channel2Attenuator10dB2) {
        task.Result = task.Result * CorrectAttenuationPhase(config.MeasureRFSignals ? Attenuator.Channel2RFAttenuator2 : Attenuator.Channel2AFAttenuator2, task.DeviceConfiguration.Frequency);
      }
    }

    /// <summary>
    /// Attenuator corrections are applied only while that channel's 20 dB attenuator is switched
    /// in. All other types, such as Source, are always applied.
    /// </summary>
    protected void ApplyDeviceCalibration(MeasurementTask task,
                                          CalibrationType calibrationType) {
      var config = (FRAnalyzerCommandDefinition) task.Definition;

      if (calibrationType == CalibrationType.Channel1InputAttenuator && !config.Channel1Attenuator20dB)
        return; // skip

      if (calibrationType == CalibrationType.Channel2InputAttenuator && !config.Channel2Attenuator20dB)
        return;

      ApplyGainPhaseCalibration(task, calibrationType);
    }
  }
}
