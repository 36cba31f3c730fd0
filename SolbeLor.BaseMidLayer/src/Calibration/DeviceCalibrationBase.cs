using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using exceptions = SolbeLor.BaseCommon.ResourceLibrary.Exceptions;
using Sample = SolbeLor.BaseEngine.Engine.Sample;

#nullable enable

namespace SolbeLor.BaseMidLayer.Calibration;

/// <summary>
/// Implements a device calibration group, which defines various calibration mechanisms for
/// compensating device-specific inaccuracies.
/// </summary>
internal abstract class DeviceCalibrationBase : CalibrationBase, IDeviceCalibration
{
    #region Constructors

    /// <summary>
    /// Protected constructor
    /// </summary>
    protected DeviceCalibrationBase() : base()
    {
        // These abstract definitions run in the base constructor, before the derived constructor
        // bodies run. Overrides must not depend on state that the derived constructor initializes.
        DefineGainPhaseCalibrationFrequencies();
        DefineAttenuatorFrequencies();
    }

    #endregion Constructors

    #region Other methods

    /// <inheritdoc />
    public override void ApplyCalibration(IMeasurementTask task)
    {
        // Device-specific calibration runs only for a concrete MeasurementTask, and always before
        // the shared base calibration.
        if (task is MeasurementTask mt)
        {
            ApplyDeviceCalibration(mt);
        }

        base.ApplyCalibration(task);
    }

    /// <inheritdoc />
    public override void Reset() => ResetCorrectionValues();

    /// <summary>
    /// Applies the internal source signal generator calibration
    /// </summary>
    /// <param name="task"><see cref="MeasurementTask"/></param>
    internal void ApplySourceCalibration(MeasurementTask task) => CalibrateSource(task);

    /// <summary>
    /// Applies the device-specific calibration
    /// </summary>
    /// <param name="task"><see cref="MeasurementTask"/></param>
    /// <remarks>By default, devices that do not implement <see cref="ApplyDeviceCalibration"/>,
    /// the base method has no effect.</remarks>
    internal virtual void ApplyDeviceCalibration(MeasurementTask task)
    {
    }

    /// <summary>
    /// Sets correction values according to the elements of <paramref name="values"/>.
    /// </summary>
    internal void SetCorrectionValues(
        CalibrationType type,
        Dictionary<double, Complex> values)
    {
        // The two modes are split by separate bounds. Any frequency at or below MaxAFFrequency
        // goes to the AF set, and any frequency above MinRFFrequency goes to the RF set. If
        // MinRFFrequency is below MaxAFFrequency, points in between land in both sets. Points in
        // neither range are dropped.
        var correctionValues = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
        {
            [MeasurementAlgorithm.AudioFrequencyMode] = values
                .Where(p => p.Key <= MaxAFFrequency)
                .ToDictionary(p => p.Key, p => p.Value),
            [MeasurementAlgorithm.RadioFrequencyMode] = values
                .Where(p => p.Key > MinRFFrequency)
                .ToDictionary(p => p.Key, p => p.Value),
        };

        // This replaces any earlier correction set for the same type rather than merging with it.
        CorrectionValues[type] = correctionValues;
    }

    /// <summary>
    /// Gets attenuator calibration values
    /// </summary>
    /// <param name="flash">flash</param>
    /// <param name="offset">offset</param>
    /// <param name="isReferenceChannel">isReferenceChannel</param>
    /// <returns>Dictionary of attenuator calibration values</returns>
    internal Dictionary<double, Complex> GetAttenuatorValues(
        ReadOnlySpan<byte> flash,
        int offset,
        bool isReferenceChannel = false)
    {
        Dictionary<double, Complex> temp = new();    // [MHZ]
        // All attenuator values are scaled by a fixed 20 dB magnitude with zero phase, so values
        // read from the table become relative to that level.
        Complex p0Ref = Complex.FromPolarCoordinates(20.0.ToMagnitude(), 0);

        // The keys come from AttenuatorFrequencies, which the constructor defines. The loop reads
        // exactly as many entries as that list holds, in that order.
        foreach (var f in AttenuatorFrequencies)
        {
            // The reference channel keeps the scaled value as read. Any other channel stores its
            // reciprocal, so it divides out the deviation instead of multiplying it in. The offset
            // is passed by ref, so the table must hold one 4-byte entry per AttenuatorFrequencies
            // item in list order.
            temp[f] = isReferenceChannel
                ? ReadGainPhaseValue(flash, ref offset) * p0Ref
                : 1.0 / ((ReadGainPhaseValue(flash, ref offset) * p0Ref));
        }
        return temp;
    }

    /// <summary>
    /// Reads attenuator deviations.
    /// </summary>
    /// <param name="flash">The flash.</param>
    /// <param name="offset">The offset.</param>
    protected void ReadAttenuatorDeviations(ReadOnlySpan<byte> flash, int offset)
    {
        // Attenuator deviations are scaled by a 10 dB magnitude instead of the 20 dB used for
        // per-frequency attenuator values.
        Complex p0Att = Complex.FromPolarCoordinates(10.0.ToMagnitude(), 0);

        // The read order is fixed by the memory layout: channel 1 RF, channel 2 RF, channel 1 AF,
        // channel 2 AF, with two attenuators each. Reordering these lines would assign values to
        // the wrong attenuators. Eight entries are read, which is 32 bytes starting at offset.
        AttenuatorDeviation[Attenuator.Channel1RFAttenuator1] = ReadGainPhaseValue(flash, ref offset) * p0Att;
        AttenuatorDeviation[Attenuator.Channel1RFAttenuator2] = ReadGainPhaseValue(flash, ref offset) * p0Att;
        // The phase is stored along with the frequency at which it was measured, so
        // CorrectAttenuationPhase can scale it to other frequencies.
        AttenuatorDeviationFrequencies[Attenuator.Channel1RFAttenuator1] = PhaseShiftFrequencyForRFAttenuators;
        AttenuatorDeviationFrequencies[Attenuator.Channel1RFAttenuator2] = PhaseShiftFrequencyForRFAttenuators;

        AttenuatorDeviation[Attenuator.Channel2RFAttenuator1] = ReadGainPhaseValue(flash, ref offset) * p0Att;
        AttenuatorDeviation[Attenuator.Channel2RFAttenuator2] = ReadGainPhaseValue(flash, ref offset) * p0Att;
        AttenuatorDeviationFrequencies[Attenuator.Channel2RFAttenuator1] = PhaseShiftFrequencyForRFAttenuators;
        AttenuatorDeviationFrequencies[Attenuator.Channel2RFAttenuator2] = PhaseShiftFrequencyForRFAttenuators;

        AttenuatorDeviation[Attenuator.Channel1AFAttenuator1] = ReadGainPhaseValue(flash, ref offset) * p0Att;
        AttenuatorDeviation[Attenuator.Channel1AFAttenuator2] = ReadGainPhaseValue(flash, ref offset) * p0Att;
        AttenuatorDeviationFrequencies[Attenuator.Channel1AFAttenuator1] = PhaseShiftFrequencyForAFAttenuators;
        AttenuatorDeviationFrequencies[Attenuator.Channel1AFAttenuator2] = PhaseShiftFrequencyForAFAttenuators;

        AttenuatorDeviation[Attenuator.Channel2AFAttenuator1] = ReadGainPhaseValue(flash, ref offset) * p0Att;
        AttenuatorDeviation[Attenuator.Channel2AFAttenuator2] = ReadGainPhaseValue(flash, ref offset) * p0Att;
        AttenuatorDeviationFrequencies[Attenuator.Channel2AFAttenuator1] = PhaseShiftFrequencyForAFAttenuators;
        AttenuatorDeviationFrequencies[Attenuator.Channel2AFAttenuator2] = PhaseShiftFrequencyForAFAttenuators;
    }

    /// <summary>
    /// Performs the overload detection.
    /// </summary>
    /// <returns>
    /// returns whether measurement is valid and need to calculate gain/phase/overload in measurement handler context
    /// </returns>
    internal virtual (bool?, IProcessingState?) PerformOverloadDetection(MeasurementTask task)
    {
        // A canceled task returns (null, null), so the caller computes neither validity nor
        // overload.
        if (task.State == MeasurementTaskState.Canceled)
        {
            return (null, null);
        }

        // With detection disabled, the measurement counts as valid without any check.
        if (task.DeviceConfiguration.DisableOverflowDetection)
        {
            return (true, null);
        }

        bool measureDetectorSignals = task.Definition is IUsbChipCommandDefinition definition && definition.MeasureDetectorSignals;

        // Normal measurements check overload from their own samples. Detector-signal tasks serve
        // only as a cross-check for the linked task, and the second branch always returns (null,
        // null).
        if (!measureDetectorSignals)
        {
            return MeasurementOverloadDetection(task);
        }

        //for cross-check purposes we use detectors
        if (task.LinkedTask.State != MeasurementTaskState.Canceled)
        {
            DetectorOverloadDetection(task);
        }

        return (null, null);
    }

    /// <summary>
    /// Checks the samples received since the last call against the overload limits. The input
    /// level of a channel is the largest distance of a sample from the ADC offset, normalized by the
    /// overload definition, so 1.0 is the overload limit; it only grows while the task is sampled.
    /// </summary>
    /// <returns>Always valid, with the state that tells the following processors how far the samples were checked.</returns>
    private (bool?, IProcessingState?) MeasurementOverloadDetection(MeasurementTask task)
    {
        var state = task.ProcessingStates.GetOrAddState<Type, ProcessedSamplesCount>(typeof(SamplesProcessors.OverloadDetection), () => default);
        PooledSegmentedBuffer<Sample>? samples = task.Samples;
        if (samples == null)
        {
            return (true, state);
        }

        double channel1 = 0;
        double channel2 = 0;
        int count = samples.Count;
        for (int i = state.ProcessedSamples; i < count; i++)
        {
            Sample sample = samples[i];
            channel1 = Math.Max(channel1, Math.Abs(sample.Channel1 - OffsetValueCh1));
            channel2 = Math.Max(channel2, Math.Abs(sample.Channel2 - OffsetValueCh2));
        }

        state.ProcessedSamples = Math.Max(state.ProcessedSamples, count);
        task.InputLevel.Channel1 = Math.Max(task.InputLevel.Channel1, channel1 / OverloadDefinitionCh1);
        task.InputLevel.Channel2 = Math.Max(task.InputLevel.Channel2, channel2 / OverloadDefinitionCh2);
        return (true, state);
    }

    /// <summary>
    /// State of the overload check, which only counts the samples it has checked.
    /// </summary>
    private readonly struct ProcessedSamplesCount : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Performs the detectors overload detection.
    /// </summary>
    private void DetectorOverloadDetection(MeasurementTask task)
    {
        //for cross-check purposes we use detectors
        PooledSegmentedBuffer<Sample>? addedSamples = task?.Samples;
        if (addedSamples == null || task?.State == MeasurementTaskState.Canceled)
        {
            return;
        }
        
        // Detector samples are read only after the linked task has finished hardware sampling and
        // every requested sample has arrived. Otherwise the last sample would not be the final
        // reading.
        if (task.LinkedTask.State == MeasurementTaskState.HardwareSampling)
        {
            throw new InvalidMeasurementTaskStateException(nameof(task.LinkedTask));
        }
        else if(task.ReceivedSamplesCount < task.RequestedSamplesCount)
        {
            throw new InvalidMeasurementTaskStateException(nameof(task.ReceivedSamplesCount));
        }
        // Only the last detector sample is used, and it stands for the settled detector level.
        var results = addedSamples[addedSamples.Count - 1];
        
        double c1 = results.Channel1;
        double c2 = results.Channel2;

        // The level is the distance from the detector offset, normalized by the overload
        // definition. A value of 1.0 means the input is at the overload limit. An overload
        // definition of zero would give infinity or NaN.
        double inputLevelChannel1 = Math.Abs(c1 - OffsetValueDetectorCh1) / OverloadDefinitionDetectorCh1;
        double inputLevelChannel2 = Math.Abs(c2 - OffsetValueDetectorCh2) / OverloadDefinitionDetectorCh2;

        // The linked task keeps the larger of its previous level and the detector level, so a
        // detector reading can only raise the reported input level, never lower it.
        // The linked task may not have been processed yet, so it may have no input level.
        var linkedInputLevel = task.LinkedTask.InputLevel ?? new MeasurementInputLevel();
        task.LinkedTask.InputLevel = new MeasurementInputLevel(
            Math.Max(linkedInputLevel.Channel1, inputLevelChannel1),
            Math.Max(linkedInputLevel.Channel2, inputLevelChannel2),
            0, 
            0

        );

        // The task is marked done before the linked task is posted for processing, so the handler
        // sees this cross-check as finished.
        task.State = MeasurementTaskState.Done;

        (task?.LinkedTask?.MeasurementSuite?.MeasurementTaskHandler as MeasurementTaskHandler)?.TaskSamplesProcessingBlock.Post(task.LinkedTask);
    }
    /// <summary>
    /// Converts the complex value from the EEPROM data.
    /// </summary>
    /// <param name="flash">The flash.</param>
    /// <param name="offset">The offset.</param>
    /// <param name="phaseCorrection">The phase correction.</param>
    protected static Complex ReadGainPhaseValue(ReadOnlySpan<byte> flash, ref int offset, double phaseCorrection = 0.0)
    {
        // Each value is 16-bit little-endian two's complement: the low byte is added unsigned and
        // the high byte is sign-extended by the sbyte cast. Example: bytes 0x18, 0xFC give 24 +
        // (-4 << 8) = -1000, which scales to -1.0. Four bytes are consumed per call, and the
        // caller's offset moves past them.
        var reVal = flash[offset++] + ((sbyte)flash[offset++] << 8);
        var imVal = flash[offset++] + ((sbyte)flash[offset++] << 8);
        // Stored values are in thousandths, so one count is 0.001 dB of gain or 0.001 degree of
        // phase before conversion.
        var re = reVal * 0.001;
        var im = imVal * 0.001;

        // The real part is taken as a level and converted to a magnitude. The imaginary part is a
        // phase in degrees, shifted by phaseCorrection and then converted to radians.
        return Complex.FromPolarCoordinates(re.ToMagnitude(), (im + phaseCorrection).ToRadian());
    }

    /// <summary>
    /// Gets the attenuator setting according antenuator and actual frequency.
    /// </summary>
    /// <param name="attenuator">The attenuator.</param>
    /// <param name="frequency">The frequency.</param>
    /// <returns>Corrected attenuator setting.</returns>
    protected Complex CorrectAttenuationPhase(Attenuator attenuator, double frequency)
    {
        // The phase is treated as linear in frequency, like a fixed delay. Example: a deviation
        // phase of 0.2 rad measured at 1 MHz gives 0.4 rad at 2 MHz. The magnitude is not changed.
        // A measurement frequency of zero would make the phase infinite or NaN.
        var correctionPhase = AttenuatorDeviation[attenuator].Phase * frequency /
                              AttenuatorDeviationFrequencies[attenuator];

        return Complex.FromPolarCoordinates(
            AttenuatorDeviation[attenuator].Magnitude,
            correctionPhase);
    }

    /// <summary>
    /// Sets the output level, was GenSetLevel before.
    /// </summary>
    /// <param name="setup">The setup.</param>
    /// <param name="config">The configuration.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">Source Level out of range. See remarks for more info</exception>
    internal virtual void SetOutputLevel(
        IReadOnlyDeviceConfiguration setup,
        ICommandDefinition config)
    {
        double dAtt = 0.0;

        double VOutPP = setup.SourceLevel;

        // The source level is converted to a power in dB. Example: 2.0 gives 10*log10(4/0.4) = 10.
        double pOut = 10.0 * Math.Log10((VOutPP * VOutPP) / 0.4);

        ValidateOutputPower(pOut);

        // The needed attenuation is rounded to the nearest D5dB step and clamped to 0..7. Its
        // three bits then select the 20, 10 and 5 dB stages.
        var Dindex = Convert.ToInt32(Math.Floor((PNom - pOut) / D5dB + 0.5));

        Dindex = Math.Max(0, Math.Min(7, Dindex));

        // Each stage flag is set or cleared on every call, so stage choices from earlier levels
        // never carry over. Example: index 5 enables the 20 dB and 5 dB stages.
        if (Dindex > 3)
        {
            config.SourceAttenuator |= (ushort)SourceAttenuator.dB20;
            Dindex -= 4;
            dAtt += D20dB;
        }
        else
        {
            config.SourceAttenuator &= (ushort)~SourceAttenuator.dB20;
        }

        if (Dindex > 1)
        {
            config.SourceAttenuator |= (ushort)SourceAttenuator.dB10;
            Dindex -= 2;
            dAtt += D10dB;
        }
        else
        {
            config.SourceAttenuator &= (ushort)~SourceAttenuator.dB10;
        }

        if (Dindex > 0)
        {
            config.SourceAttenuator |= (ushort)SourceAttenuator.dB5;
            dAtt += D5dB;
        }
        else
        {
            config.SourceAttenuator &= (ushort)~SourceAttenuator.dB5;
        }

        // The remaining level error after the attenuators is corrected by the DAC voltage. At pOut
        // + dAtt == PNom, Vs equals VsNom, which is 2.
        var Vs = (VsNom + VRefDds1) * Math.Pow(10, (pOut + dAtt - PNom) / 20) - VRefDds1;

        // 4.095 is the top of the DAC range in volts. Out-of-range values are logged and clamped
        // instead of throwing, because the range check was already done in ValidateOutputPower.
        if (Vs > 4.095)
        {
            Log.Write(() =>
                    string.Format(exceptions.OutputLevelToHigh, Vs, VRefDds1, VOutPP, D5dB, D10dB, D20dB, nameof(setup.SourceLevel))
                , "Engine", LogLevel.Error);
            Vs = 4.095;
        }

        if (Vs < 0)
        {
            Log.Write(() =>
                    string.Format(exceptions.OutputLevelTooLow, Vs, VRefDds1, VOutPP, D5dB, D10dB, D20dB, nameof(setup.SourceLevel))
                , "Engine", LogLevel.Error);
            Vs = 0;
        }

        // The DAC code is in millivolts, so 4.095 V gives 4095.
        config.SourceDdsDacSignalLevel = Convert.ToUInt16(Vs / 0.001);
    }

    /// <summary>
    /// This value is cached on first use. Replacing MinMaxValues afterwards does not refresh the
    /// cache, even though change notifications are raised.
    /// </summary>
    private double MinPOut =>
        minPOut ??= MinMaxValues[MinMaxValue.OutputLevelMin];

    private double MaxPOut =>
        maxPOut ??= MinMaxValues[MinMaxValue.OutputLevelMax];

    /// <summary>
    /// Validates the output power.
    /// </summary>
    /// <exception cref="System.ArgumentOutOfRangeException"></exception>
    protected virtual void ValidateOutputPower(double pOut)
    {
        // The range limits are inclusive. Power that is exactly equal to a limit is accepted.
        if (pOut < MinPOut || pOut > MaxPOut)
        {
            throw new ArgumentOutOfRangeException(string.Format(
                exceptions.SourceLevelOutOfRange,
                MinPOut,
                MaxPOut,
                pOut));
        }
    }

    internal override void ApplyGainPhaseCalibration(IMeasurementTask task)
    {

    }
    #endregion Other methods

    #region Properties

    private static readonly double VsNom = 2;

    private Dictionary<MinMaxValue, double> minMaxValues = new();

    /// <summary>
    /// Dictionary that contains attenuators deviations.
    /// </summary>
    private Dictionary<Deviation, double> deviationValues = new();

    /// <summary>
    /// Dictionary that contains output/input overload values.
    /// </summary>
    private Dictionary<Overload, uint> overloadDefinitions = new();

    /// <summary>
    /// Dictionary that contains offsets
    /// </summary>
    private Dictionary<Overload, double> offsetValues = new();

    /// <summary>
    /// Dictionary that contains AF attenuators deviations.
    /// </summary>
    private Dictionary<Attenuator, Complex> attenuatorDeviation = new();

    /// <summary>
    /// Dictionary that contains frequencies at which phase/gain was measured for AF attenuators.
    /// </summary>
    private Dictionary<Attenuator, double> attenuatorDeviationFrequencies = new();

    /// <summary>
    /// Dictionary that contains AF gain deviations.
    /// </summary>
    private Dictionary<Deviation, double> gainDeviation = new();

    /// <summary>
    /// Gets a Dictionary that contains the minimal, nominal and maximal values.
    /// Index is one of <see cref="MinMaxValue"/>,
    /// value is value  in [GHz] or [dBm] depending on type of value.
    /// </summary>
    public Dictionary<MinMaxValue, double> MinMaxValues
    {
        get => minMaxValues;

        [ExcludeFromCodeCoverage]
        set
        {
            if (Equals(minMaxValues, value))
            {
                return;
            }

            minMaxValues = value;
            OnPropertyChanged(nameof(MinPOut));
            OnPropertyChanged(nameof(MaxPOut));
            OnPropertyChanged(nameof(MinMaxValues));
        }
    }

    /// <summary>
    /// Gets or sets the deviations dictionary.
    /// Index is one of the elements is <see cref="Deviation"/> elements,
    /// value of deviation in dB.
    /// </summary>
    public Dictionary<Deviation, double> DeviationValues
    {
        get => deviationValues;

        [ExcludeFromCodeCoverage]
        protected set
        {
            if (Equals(deviationValues, value))
            {
                return;
            }

            deviationValues = value;
            OnPropertyChanged(nameof(DeviationValues));
        }
    }

    /// <summary>
    /// Gets the overload definitions dictionary.
    /// Index is one of the elements is <see cref="Overload"/> elements,
    /// value overload definition in dB after offset.
    /// </summary>
    public Dictionary<Overload, uint> OverloadDefinitions
    {
        get => overloadDefinitions;

        [ExcludeFromCodeCoverage]
        protected set
        {
            if (Equals(overloadDefinitions, value))
            {
                return;
            }

            overloadDefinitions = value;
            OnPropertyChanged(nameof(OverloadDefinitionCh1));
            OnPropertyChanged(nameof(OverloadDefinitionDetectorCh1));
            OnPropertyChanged(nameof(OverloadDefinitionCh2));
            OnPropertyChanged(nameof(OverloadDefinitionDetectorCh2));
            OnPropertyChanged(nameof(OverloadDefinitions));
        }
    }

    /// <summary>
    /// Gets the offset values dictionary.
    /// Index is one of the elements is <see cref="Overload"/> elements,
    /// value overload offset.
    /// </summary>
    public Dictionary<Overload, double> OffsetValues
    {
        get => offsetValues;

        [ExcludeFromCodeCoverage]
        protected set
        {
            if (Equals(offsetValues, value))
            {
                return;
            }

            offsetValues = value;
            OnPropertyChanged(nameof(OffsetValueCh1));
            OnPropertyChanged(nameof(OffsetValueDetectorCh1));
            OnPropertyChanged(nameof(OffsetValueCh2));
            OnPropertyChanged(nameof(OffsetValueDetectorCh2));
            OnPropertyChanged(nameof(OffsetValues));
        }
    }
    
    /// <summary>
    /// Gets the AF attenuator deviations dictionary.
    /// Index is one of the elements is <see cref="Attenuator"/> elements,
    /// value is <see cref="Complex"/>.
    /// </summary>
    public Dictionary<Attenuator, Complex> AttenuatorDeviation
    {
        get => attenuatorDeviation;

        [ExcludeFromCodeCoverage]
        protected set
        {
            if (Equals(attenuatorDeviation, value))
            {
                return;
            }

            attenuatorDeviation = value;
            OnPropertyChanged(nameof(AttenuatorDeviation));
        }
    }

    /// <summary>
    /// Gets a Dictionary which contains the frequency at which the phaseshift/gain was measured for the AF attenuators.
    /// </summary>
    public Dictionary<Attenuator, double> AttenuatorDeviationFrequencies
    {
        get => attenuatorDeviationFrequencies;

        [ExcludeFromCodeCoverage]
        protected set
        {
            if (Equals(attenuatorDeviationFrequencies, value))
            {
                return;
            }

            attenuatorDeviationFrequencies = value;
            OnPropertyChanged(nameof(AttenuatorDeviationFrequencies));
        }
    }

    /// <summary>
    /// Gets the AF gain deviations dictionary.
    /// Index is one of the elements is <see cref="Deviation"/> elements,
    /// value is in dB.
    /// </summary>
    public Dictionary<Deviation, double> AFGainDeviationFrequencies
    {
        get => gainDeviation;

        [ExcludeFromCodeCoverage]
        protected set
        {
            if (Equals(gainDeviation, value))
            {
                return;
            }

            gainDeviation = value;
            OnPropertyChanged(nameof(AFGainDeviationFrequencies));
        }
    }
    
    private Dictionary<DelayType, double> delays;

    private double vRef;
    private double vRefDds1;
    private double pNom;
    private double d5dB;
    private double d10dB;
    private double d20dB;

    /// <summary>
    /// Gets the delay values dictionary.
    /// Index is one of the elements is <see cref="DelayType"/> elements,
    /// value is in ns.
    /// </summary>
    public Dictionary<DelayType, double> Delays
    {
        get => delays;
        set
        {
            if (Equals(delays, value))
            {
                return;
            }

            delays = value;
            OnPropertyChanged(nameof(Delays));
        }
    }

    /// <summary>
    /// Gets or sets the V ref.
    /// </summary>
    /// <value>The V ref.</value>
    protected internal double VRef
    {
        get => vRef;
        set
        {
            if (vRef == value)
            {
                return;
            }

            vRef = value;
            OnPropertyChanged(nameof(VRef));
        }
    }

    /// <summary>
    /// Gets or sets the V ref DDS1.
    /// </summary>
    /// <value>The V ref DDS1.</value>
    protected double VRefDds1
    {
        get => vRefDds1;
        set
        {
            if (vRefDds1 == value)
            {
                return;
            }

            vRefDds1 = value;
            OnPropertyChanged(nameof(VRefDds1));
        }
    }

    /// <summary>
    /// Gets or sets the p nom.
    /// </summary>
    /// <value>The p nom.</value>
    internal double PNom
    {
        get => pNom;
        set
        {
            if (pNom == value)
            {
                return;
            }

            pNom = value;
            OnPropertyChanged(nameof(PNom));
        }
    }

    /// <summary>
    /// Gets or sets the d5d b.
    /// </summary>
    /// <value>The d5d b.</value>
    protected double D5dB
    {
        get => d5dB;
        set
        {
            if (d5dB == value)
            {
                return;
            }

            d5dB = value;
            OnPropertyChanged(nameof(D5dB));
        }
    }

    /// <summary>
    /// Gets or sets the d10d b.
    /// </summary>
    /// <value>The d10d b.</value>
    protected double D10dB
    {
        get => d10dB;
        set
        {
            if (d10dB == value)
            {
                return;
            }

            d10dB = value;
            OnPropertyChanged(nameof(D10dB));
        }
    }

    /// <summary>
    /// Gets or sets the d20d b.
    /// </summary>
    /// <value>The d20d b.</value>
    protected double D20dB
    {
        get => d20dB;
        set
        {
            if (d20dB == value)
            {
                return;
            }

            d20dB = value;
            OnPropertyChanged(nameof(D20dB));
        }
    }

    private double? minPOut, maxPOut;

    private double? offsetValueCh1;
    private double? offsetValueDetectorCh1;
    private double? offsetValueCh2;
    private double? offsetValueDetectorCh2;
    private uint? overloadDefinitionCh1;
    private uint? overloadDefinitionDetectorCh1;
    private uint? overloadDefinitionCh2;
    private uint? overloadDefinitionDetectorCh2;

    /// <summary>
    /// These values are cached lazily like MinPOut. The first read needs the matching key in
    /// OffsetValues or OverloadDefinitions, or else the dictionary throws. Later dictionary
    /// replacements do not update the cached value.
    /// </summary>
    protected double OffsetValueCh1 => offsetValueCh1 ??= OffsetValues[Overload.Channel1Adc];
    protected double OffsetValueDetectorCh1 => offsetValueDetectorCh1 ??= OffsetValues[Overload.Channel1AnalogueMultiplier];
    protected double OffsetValueCh2 => offsetValueCh2 ??= OffsetValues[Overload.Channel2Adc];
    protected double OffsetValueDetectorCh2 => offsetValueDetectorCh2 ??= OffsetValues[Overload.Channel2AnalogueMultiplier];
    protected uint OverloadDefinitionCh1 => overloadDefinitionCh1 ??= OverloadDefinitions[Overload.Channel1Adc];
    protected uint OverloadDefinitionDetectorCh1 => overloadDefinitionDetectorCh1 ??= OverloadDefinitions[Overload.Channel1AnalogueMultiplier];
    protected uint OverloadDefinitionCh2 => overloadDefinitionCh2 ??= OverloadDefinitions[Overload.Channel2Adc];
    protected uint OverloadDefinitionDetectorCh2 => overloadDefinitionDetectorCh2 ??= OverloadDefinitions[Overload.Channel2AnalogueMultiplier];

    /// <summary>
    /// Gets the ADC sampling frequency.
    /// </summary>
    protected internal abstract double fSAdc { get; protected set; }

    /// <summary>
    /// Gets the DDS frequency.
    /// </summary>
    protected internal abstract double fDds { get; protected set; }

    private ImmutableList<double> attenuatorFrequencies;
    private ImmutableList<double> gainPhaseCalibrationFrequencies;

    protected internal ImmutableList<double> AttenuatorFrequencies
    {
        get => attenuatorFrequencies;

        [ExcludeFromCodeCoverage]
        set
        {
            if (Equals(attenuatorFrequencies, value))
            {
                return;
            }

            attenuatorFrequencies = value;
            OnPropertyChanged(nameof(AttenuatorFrequencies));
        }
    }

    protected internal ImmutableList<double> GainPhaseCalibrationFrequencies
    {
        get => gainPhaseCalibrationFrequencies;

        [ExcludeFromCodeCoverage]
        set
        {
            if (Equals(gainPhaseCalibrationFrequencies, value))
            {
                return;
            }

            gainPhaseCalibrationFrequencies = value;
            OnPropertyChanged(nameof(GainPhaseCalibrationFrequencies));
        }
    }

    internal abstract double PhaseShiftFrequencyForAFAttenuators { get; }
    internal abstract double PhaseShiftFrequencyForRFAttenuators { get; }
    protected internal abstract double ACInputTimeChannel1 { get; protected set; }
    protected internal abstract double ACInputTimeChannel2 { get; protected set; }

    #endregion Properties

    #region Abstract methods

    /// <summary>
    /// <see cref="CalibrationBase.IsEnabled"/>
    /// </summary>
    public override bool IsEnabled => true;

    /// <summary>
    /// It defines the Frequency at which theVFD(analog filters) calibration must be performed
    /// </summary>
    protected abstract void DefineAttenuatorFrequencies();

    /// <summary>
    /// It defines the Frequencies at which the phaseShift/gain is measured
    /// </summary>
    protected abstract void DefineGainPhaseCalibrationFrequencies();

    /// <summary>
    /// <see cref="IDeviceCalibration.CalibrationFrequencies"/>
    /// </summary>
    public abstract List<double> CalibrationFrequencies { get; }

    /// <summary>
    /// <see cref="IDeviceCalibration.SerialNumber"/>
    /// </summary>
    public abstract string SerialNumber { get; set; }

    /// <summary>
    /// <see cref="ICalibration.FCenter"/>
    /// </summary>
    public abstract double fQ { get; protected set; }

    /// <summary>
    /// <see cref="IDeviceCalibration.MaxBandwidth"/>
    /// </summary>
    public abstract ReceiverBandwidth MaxBandwidth { get; }

    /// <summary>
    /// <see cref="IDeviceCalibration.MinBandwidth"/>
    /// </summary>
    public virtual ReceiverBandwidth MinBandwidth => ReceiverBandwidth.Hz1;

    /// <summary>
    /// <see cref="IDeviceCalibration.MaxAFFrequency"/>
    /// </summary>
    public abstract double MaxAFFrequency { get; }

    /// <summary>
    /// <see cref="IDeviceCalibration.MinRFFrequency"/>
    /// </summary>
    public abstract double MinRFFrequency { get; }

    /// <summary>
    /// <see cref="IDeviceCalibrationMetaData.FactoryCalibrationDate"/>
    /// </summary>
    public abstract DateTime FactoryCalibrationDate { get; }

    /// <summary>
    /// <see cref="IDeviceCalibration.MaxSwitchoverRangeBandwidth"/>
    /// </summary>
    public abstract ReceiverBandwidth MaxSwitchoverRangeBandwidth { get; }


    /// <summary>
    /// Creates a <see cref="FrequencyConfiguration"/>
    /// </summary>
    /// <param name="setup"><see cref="IReadOnlyDeviceConfiguration"/></param>
    /// <param name="filterQueue">list of <see cref="ISamplesProcessor"/></param>
    internal abstract FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration setup,
        IEnumerable<ISamplesProcessor> filterQueue);

    /// <summary>
    /// Calibrate the DDS Signal Generator
    /// </summary>
    /// <param name="task"><see cref="MeasurementTask"/></param>
    protected abstract void CalibrateSource(MeasurementTask task);

    #endregion Abstract methods
}
