/*
 * Decodes a device flash image into calibration tables and applies them to measurement tasks.
 * LoadFromFlashImage first checks the image with the subclass's CheckIsValidFlash and then runs
 * the Read* steps in a fixed order. Those steps fill the inherited tables, such as
 * DeviationValues, MinMaxValues, OverloadDefinitions, OffsetValues and Delays, and the
 * per-frequency correction dictionaries passed to SetCorrectionValues. Delays must be read before
 * the impedance and gain tables that use them, and the min/max limits before the Bode frequency
 * list is trimmed. CalibrateSource adjusts source settings for a task, and ApplyDeviceCalibration
 * corrects a task's result with the stored corrections. Subclasses supply the frequency lists, the
 * flash check, the hardware revision and the DDS frequency.
 */
using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using static SolbeLor.BaseCommon.ResourceLibrary.Exceptions;

namespace SolbeLor.Bode100.MidLayer;

/// <summary>
/// Represents the specific materials of a OB100 calibration.
/// </summary>
internal abstract class Bode100DeviceCalibrationBase : DeviceCalibrationBase
{
    #region Properties for binding

    private string serialNumber;

    /// <inheritdoc/>
    public override string SerialNumber
    {
        get => serialNumber;
        set
        {
            // An ordinal comparison means a change in letter case counts as a new value.
            // PropertyChanged is raised only when the stored string actually changes.
            if (string.Equals(serialNumber, value, StringComparison.Ordinal))
            {
                return;
            }

            serialNumber = value;
            OnPropertyChanged();
        }
    }

    private string boardNumber;

    /// <summary>
    /// The OB100 internal board-number.
    /// </summary>
    public string BoardNumber
    {
        get => boardNumber;
        internal set
        {
            // Same rule as SerialNumber: an equal value is ignored, so no change notification is
            // raised for it.
            if (string.Equals(boardNumber, value, StringComparison.Ordinal))
            {
                return;
            }

            boardNumber = value;
            OnPropertyChanged();
        }
    }

    private int hwRev;

    /// <summary>
    /// The OB100 device hardware revision.
    /// </summary>
    public int HardwareRevision
    {
        get => hwRev;
        protected set
        {
            if (hwRev == value)
            {
                return;
            }

            hwRev = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The list of calibration points to work with during an OB100 Bode measurement.
    /// </summary>
    public override List<double> CalibrationFrequencies => BodeCalibrationFrequencies;

    /// <summary>
    /// The OB100 factory calibration date.
    /// </summary>
    public override DateTime FactoryCalibrationDate => default;

    private double fddsInternal;

    /// <summary>
    /// The frequency of the internal DDS.
    /// </summary>
    protected internal override double fDds
    {
        get => fddsInternal;
        protected set
        {
            // Plain double equality is used, so a NaN value never compares equal and always raises
            // a notification; the other double properties below behave the same way.
            if (fddsInternal == value)
            {
                return;
            }

            fddsInternal = value;
            OnPropertyChanged();
        }
    }

    private double fsadcInternal;

    /// <summary>
    /// The frequency of the internal ADC.
    /// </summary>
    protected internal override double fSAdc
    {
        get => fsadcInternal;
        protected set
        {
            if (fsadcInternal == value)
            {
                return;
            }

            fsadcInternal = value;
            OnPropertyChanged();
        }
    }

    private double ct1Internal;

    /// <summary>
    /// The time between Output and Input signals on channel 1 when the coupling is set to AC.
    /// </summary>
    protected internal override double ACInputTimeChannel1
    {
        get => ct1Internal;
        protected set
        {
            if (ct1Internal == value)
            {
                return;
            }

            ct1Internal = value;
            OnPropertyChanged();
        }
    }

    private double ct2Internal;

    /// <summary>
    /// The time between Output and Input signals on channel 2 when the coupling is set to AC.
    /// </summary>
    protected internal override double ACInputTimeChannel2
    {
        get => ct2Internal;
        protected set
        {
            if (ct2Internal == value)
            {
                return;
            }

            ct2Internal = value;
            OnPropertyChanged();
        }
    }
    #endregion

    #region Abstract methods

    /// <summary>
    /// The members below are supplied by each hardware variant; the flash layout code in this class
    /// calls them for frequencies and variant-specific steps.
    /// </summary>
    internal abstract bool RequiresAcCouplingCorrection { get; }

    internal abstract double AFGainLowDeviationFrequency { get; }

    internal abstract double AFGainHighDeviationFrequency { get; }

    internal abstract List<double> ImpedanceCalibrationFrequencies { get; }

    internal abstract List<double> RFCalibrationFrequencies { get; }

    /// <summary>
    /// CalculateBodeCalibrationFrequencies removes entries from the list this property returns, and
    /// CalibrationFrequencies exposes that same list.
    /// </summary>
    internal abstract List<double> BodeCalibrationFrequencies { get; }

    protected abstract void PrepareBaseValues();

    internal abstract bool CheckIsValidFlash(ReadOnlySpan<byte> flash);

    internal abstract void ReadHardwareRevision(ReadOnlySpan<byte> flash);

    protected abstract void SetDdsFrequency(MeasurementTask task, IReadOnlyDeviceConfiguration setup, IBode100CommandDefinition config);

    #endregion

    /// <summary>
    /// Generates the calibration from a flash image.
    /// </summary>
    /// <param name="flash">The flash image.</param>
    /// <returns>True if the flash image is valid. Otherwise false.</returns>
    public bool LoadFromFlashImage(ReadOnlySpan<byte> flash)
    {
        // If the image fails the check, false is returned before any field is touched, so the
        // earlier calibration state stays as it was.
        if (!CheckIsValidFlash(flash))
        {
            return false;
        }

        // The order matters: ReadDelays must run before ReadImpedanceCalibration and ReadGain,
        // which read Delays, and ReadMinMaxValues must run before
        // CalculateBodeCalibrationFrequencies, which filters by FMin and FMax.
        ReadSerialNumbers(flash);
        ReadHardwareRevision(flash);
        ReadMinMaxValues(flash);
        ReadSourceDeviationValues(flash);
        ReadAdcValues(flash);
        ReadAttenuatorDeviations(flash);
        ReadDelays(flash);
        ReadImpedanceCalibration(flash);
        ReadGain(flash);
        PrepareBaseValues();
        CalculateBodeCalibrationFrequencies();
        return true;
    }

    /// <summary>
    /// Reads four bytes at offset and moves offset past them, so repeated calls walk a packed
    /// table. Each 16-bit part is a low byte plus a signed high byte. For example, bytes 0x10, 0xFF
    /// give 16 + (-256) = -240, so re = -240 adds -2.4e-3 to baseValue. The result keeps the
    /// magnitude of base + raw·1e-5 and adds phaseCorrection, in radians, to its phase.
    /// </summary>
    internal static Complex ReadComplexValue(ReadOnlySpan<byte> flash, ref int offset, double baseValue, double phaseCorrection)
    {
        var re = flash[offset++] + ((sbyte)flash[offset++] << 8);
        var im = flash[offset++] + ((sbyte)flash[offset++] << 8);

        // base + 10 µVpp/LSB
        Complex val = baseValue + new Complex(re, im) * 1e-5;
        return new Complex(
            val.Magnitude * Math.Cos(val.Phase + phaseCorrection),
            val.Magnitude * Math.Sin(val.Phase + phaseCorrection)
        );
    }

    internal virtual void ReadSourceDeviationValues(ReadOnlySpan<byte> flash)
    {
        // Each deviation is a signed byte times a scale. For example, byte 0xFE reads as -2, so
        // DdsGain becomes -2e-5. OutputLevel is stored unscaled.
        DeviationValues[Deviation.OutputLevel] = (sbyte)flash[32];

        DeviationValues[Deviation.DdsGain] = ((sbyte)flash[34]) * 1e-5;
        DeviationValues[Deviation.OutputImpedance1] = ((sbyte)flash[35]) * 1e-2;
        DeviationValues[Deviation.OutputImpedance2] = ((sbyte)flash[36]) * 1e-2;
        DeviationValues[Deviation.OutputImpedance3] = ((sbyte)flash[37]) * 1e-2;
        DeviationValues[Deviation.DdsPhase] = ((sbyte)flash[38]) * 1e-3;
        DeviationValues[Deviation.DdsPhasePerFrequency] = ((sbyte)flash[40]) * 2e-2;
        DeviationValues[Deviation.CrosstalkChannel1ToChannel2] = ((sbyte)flash[42]) * 2e-3;
        DeviationValues[Deviation.CrosstalkChannel2ToChannel1] = ((sbyte)flash[43]) * 2e-3;
    }

    internal virtual void ReadMinMaxValues(ReadOnlySpan<byte> flash)
    {
        // FMin is stored in steps of 0.1, so byte 10 gives 1.0. FMax is a count of 1.MHz() units.
        // The phase limits are signed bytes.
        MinMaxValues[MinMaxValue.FMin] = flash[27] * 0.1;
        MinMaxValues[MinMaxValue.FMax] = flash[28] * 1.MHz();
        MinMaxValues[MinMaxValue.PhaseU1U2Min] = (sbyte)flash[29];
        MinMaxValues[MinMaxValue.PhaseU1U2Max] = (sbyte)flash[30];
        MinMaxValues[MinMaxValue.MinSpan] = CommonDefinitions.MinSpan;
    }

    internal void ReadAdcValues(ReadOnlySpan<byte> flash)
    {
        // The two bytes become the upper 16 bits of a 32-bit threshold. For example,
        // flash[49]=0x7F and flash[48]=0x00 give 0x7F000000.
        OverloadDefinitions[Overload.Channel1] = (uint)((flash[49] << 24) + (flash[48] << 16));
        OverloadDefinitions[Overload.Channel1LowSense] = (uint)((flash[51] << 24) + (flash[50] << 16));
        // The offset is a signed 16-bit value times 2^16, which puts it on the same 32-bit scale
        // as the overload thresholds. The low-sense entry reuses the same offset.
        OffsetValues[Overload.Channel1] = (flash[52] + ((sbyte)flash[53] << 8)) * Math.Pow(2, 16);
        OffsetValues[Overload.Channel1LowSense] = OffsetValues[Overload.Channel1];

        OverloadDefinitions[Overload.Channel2] = (uint)((flash[55] << 24) + (flash[54] << 16));
        OverloadDefinitions[Overload.Channel2LowSense] = (uint)((flash[57] << 24) + (flash[56] << 16));
        OffsetValues[Overload.Channel2] = (flash[58] + ((sbyte)flash[59] << 8)) * Math.Pow(2, 16);
        OffsetValues[Overload.Channel2LowSense] = OffsetValues[Overload.Channel2];
    }

    /// <summary>
    /// Reads the device serial number at 13 and the board number at 20, six bytes each.
    /// </summary>
    internal void ReadSerialNumbers(ReadOnlySpan<byte> flash)
    {
        SerialNumber = ReadSerialNumber(flash, 13);
        BoardNumber = ReadSerialNumber(flash, 20);
    }

    /// <summary>
    /// A first byte of 'A'..'Z' marks a text serial, and all 6 bytes are decoded as ASCII.
    /// Otherwise the first four bytes are a little-endian Int32.
    /// </summary>
    private static string ReadSerialNumber(ReadOnlySpan<byte> flash, int offset)
    {
        // Reads exactly six bytes, so the image must extend at least six bytes past offset. In the
        // numeric case only the first four bytes form the Int32, using the platform byte order.
        var bytes = flash.Slice(offset, 6);
        return bytes[0] is >= 65 and <= 90
            ? System.Text.Encoding.ASCII.GetString(bytes)
            : BitConverter.ToInt32(bytes).ToString();
    }

    internal void ReadAttenuatorDeviations(ReadOnlySpan<byte> flash)
    {
        const int offset = 64;
        // The inherited overload decodes the block at 64. The two input attenuator tables are then
        // read at 96 and 240, with the last argument set differently for each channel.
        base.ReadAttenuatorDeviations(flash, offset);
        SetCorrectionValues(CalibrationType.Channel1InputAttenuator, GetAttenuatorValues(flash, 96, true));
        SetCorrectionValues(CalibrationType.Channel2InputAttenuator, GetAttenuatorValues(flash, 240, false));
    }

    internal void ReadDelays(ReadOnlySpan<byte> flash)
    {
        // Each delay is a signed 16-bit value scaled by 1e-12, so a stored 1500 becomes 1.5e-9.
        Delays[DelayType.DdsDelay] = flash.GetShort(384) * 1e-12;
        Delays[DelayType.OutputImpedancePathPhaseDelay] = flash.GetShort(432) * 1e-12;
        Delays[DelayType.Channel1PhaseDelay] = flash.GetShort(524) * 1e-12;
        Delays[DelayType.Channel2PhaseDelay] = flash.GetShort(588) * 1e-12;
        Delays[DelayType.AcInputTimeDelay] = flash.GetShort(652) * 1e-12;
    }

    internal void ReadImpedanceCalibration(ReadOnlySpan<byte> flash)
    {
        // Each table is read with its own base value: Open deviations are around 1, Short around
        // -1 and Load around 0. Each table uses its own delay: channel 1 for Open, channel 2 for
        // Short and the AC input delay for Load.
        SetCorrectionValues(CalibrationType.Open, GetImpedanceCalibrationValues(
            flash,
            480,
            1,
            Delays[DelayType.Channel1PhaseDelay])
        );
        SetCorrectionValues(CalibrationType.Short, GetImpedanceCalibrationValues(
        flash,
            544,
            -1,
            Delays[DelayType.Channel2PhaseDelay]
        ));
        SetCorrectionValues(CalibrationType.Load, GetImpedanceCalibrationValues(
            flash,
            608,
            0,
            Delays[DelayType.AcInputTimeDelay]
        ));
    }

    internal void ReadGain(ReadOnlySpan<byte> flash)
    {
        // Each gain table begins two bytes after the delay value that is passed along with it
        // (384→386, 432→434).
        SetCorrectionValues(CalibrationType.GainPhaseInternalReference, GetGainPhaseValues(
            flash,
            386,
            Delays[DelayType.DdsDelay]
        ));
        SetCorrectionValues(CalibrationType.Bode100Ch2Gain, GetGainPhaseValues(
            flash,
            434,
            Delays[DelayType.OutputImpedancePathPhaseDelay]
        ));
        // The four AF gain deviations are signed 16-bit values times 1e-3, converted with
        // ToMagnitude. Each is paired with the low or high frequency supplied by the subclass.
        DeviationValues[Deviation.AFGainLow1] = (flash.GetShort(672) * 1e-3).ToMagnitude();
        AFGainDeviationFrequencies[Deviation.AFGainLow1] = AFGainLowDeviationFrequency;
        DeviationValues[Deviation.AFGainHigh1] = (flash.GetShort(674) * 1e-3).ToMagnitude();
        AFGainDeviationFrequencies[Deviation.AFGainHigh1] = AFGainHighDeviationFrequency;
        DeviationValues[Deviation.AFGainLow2] = (flash.GetShort(676) * 1e-3).ToMagnitude();
        AFGainDeviationFrequencies[Deviation.AFGainLow2] = AFGainLowDeviationFrequency;
        DeviationValues[Deviation.AFGainHigh2] = (flash.GetShort(678) * 1e-3).ToMagnitude();
        AFGainDeviationFrequencies[Deviation.AFGainHigh2] = AFGainHighDeviationFrequency;
        SetCorrectionValues(CalibrationType.RFGainChannel1, GetRFDeviationValues(flash, 688));
        SetCorrectionValues(CalibrationType.RFGainChannel2, GetRFDeviationValues(flash, 768));
    }

    internal void CalculateBodeCalibrationFrequencies()
    {
        // The bounds are inclusive: a frequency equal to FMin or FMax is kept. The removal changes
        // the list returned by BodeCalibrationFrequencies in place.
        BodeCalibrationFrequencies.RemoveAll(f => f < MinMaxValues[MinMaxValue.FMin]);
        BodeCalibrationFrequencies.RemoveAll(f => f > MinMaxValues[MinMaxValue.FMax]);
    }

    internal Dictionary<double, Complex> GetGainPhaseValues(ReadOnlySpan<byte> flash, int offset, double delayFactor)
    {
        // The first two bytes form the zero-frequency entry: a signed 16-bit value times 1e-3,
        // passed through ToMagnitude, with zero phase. The offset then points at the per-frequency
        // entries.
        var retVal = new Dictionary<double, Complex> { [0] = Complex.FromPolarCoordinates(((flash[offset++] + ((sbyte)flash[offset++] << 8)) * 1e-3).ToMagnitude(), 0) };

        // Only positive frequencies are read from flash, since key 0 is already filled. Each entry
        // gets a phase correction of -360·f·delay; for example, f = 1e6 and delay = 1e-9 give
        // -0.36.
        foreach (var f in GainPhaseCalibrationFrequencies.Where(f => f > 0))
        {
            retVal[f] = ReadGainPhaseValue(flash, ref offset, -360 * f * delayFactor);
        }

        return retVal;
    }

    internal Dictionary<double, Complex> GetImpedanceCalibrationValues(ReadOnlySpan<byte> flash, int offset, double baseValue, double delayFactor)
    {
        var retVal = new Dictionary<double, Complex>();
        foreach (var f in ImpedanceCalibrationFrequencies)
        {
            // The correction is in radians here (2π·f·delay), as ReadComplexValue adds it to
            // Complex.Phase. The entries are read in the order of ImpedanceCalibrationFrequencies,
            // four bytes apart.
            retVal[f] = ReadComplexValue(flash, ref offset, baseValue, 2 * Math.PI * f * delayFactor);
        }

        return retVal;
    }

    internal Dictionary<double, Complex> GetRFDeviationValues(ReadOnlySpan<byte> flash, int offset)
    {
        // Key 0 is fixed at a gain of 1. Each RF frequency then takes two bytes, read in list
        // order. The offset is a local copy, so the caller's value is unchanged.
        var retVal = new Dictionary<double, Complex> { { 0, 1 } };

        foreach (var f in RFCalibrationFrequencies)
        {
            retVal[f] = (flash.GetShort(offset) * 1e-3).ToMagnitude();
            offset += 2;
        }

        return retVal;
    }

    #region Apply Calibration
    protected override void CalibrateSource(MeasurementTask task)
    {
        // A non-Bode definition is rejected before this calibration is recorded on the task.
        if (task.Definition is not IBode100CommandDefinition)
        {
            throw new ArgumentException(TaskNotBodeTask);
        }

        // Unlike ApplyDeviceCalibration, no duplicate check is done here, so calling this twice
        // records this calibration twice.
        task.AppliedCalibrations.Add(this);

        var config = (IBode100CommandDefinition)task.Definition;
        SetOutputLevel(task.DeviceConfiguration, config);
        SetDdsFrequency(task, task.DeviceConfiguration, config);
    }

    internal override void ApplyDeviceCalibration(MeasurementTask task)
    {
        // Tasks measuring the open reference are returned uncorrected, and neither the definition
        // check nor the registration is done for them.
        if (task.State == MeasurementTaskState.ReferenceOpen)
        {
            return;
        }

        if (task.Definition is not IBode100CommandDefinition config)
        {
            throw new ArgumentException(TaskNotBodeTask);
        }

        // ReSharper disable once MergeConditionalExpression
        var device = task.MeasurementSuite is IMeasurementSuite<IDeviceConfiguration> suite
            ? suite.DeviceConfiguration
            : null;

        // When the suite's device configuration is in open-calibration mode, the result is left
        // uncorrected.
        if (device is Bode100DeviceConfiguration { CalibrationOpen: true })
        {
            return;
        }

        if (!task.AppliedCalibrations.Contains(this))
        {
            task.AppliedCalibrations.Add(this);
        }

        // Each stored correction type goes through the filtering overload below, which decides
        // whether it applies to this task.
        foreach (var type in CorrectionValues.Keys)
        {
            ApplyDeviceCalibration(task, type, config);
        }

        if (config.Channel1Attenuator10dB1)
        {
            // Channel 1 attenuator factors divide the result and channel 2 factors multiply it, so
            // a channel 1 factor c scales Result by 1/c. MeasureRFSignals chooses the RF or the AF
            // entry for each 10 dB stage.
            task.Result /= CorrectAttenuationPhase(
                config.MeasureRFSignals ? Attenuator.Channel1RFAttenuator1 : Attenuator.Channel1AFAttenuator1,
                task.DeviceConfiguration.Frequency
            );
        }

        if (config.Channel1Attenuator10dB2)
        {
            task.Result /= CorrectAttenuationPhase(
                config.MeasureRFSignals ? Attenuator.Channel1RFAttenuator2 : Attenuator.Channel1AFAttenuator2,
                task.DeviceConfiguration.Frequency
            );
        }

        if (config.Channel2Attenuator10dB1)
        {
            task.Result *= CorrectAttenuationPhase(
                config.MeasureRFSignals ? Attenuator.Channel2RFAttenuator1 : Attenuator.Channel2AFAttenuator1,
                task.DeviceConfiguration.Frequency
            );
        }

        if (config.Channel2Attenuator10dB2)
        {
            task.Result *= CorrectAttenuationPhase(
                config.MeasureRFSignals ? Attenuator.Channel2RFAttenuator2 : Attenuator.Channel2AFAttenuator2,
                task.DeviceConfiguration.Frequency
            );
        }
    }

    internal void ApplyDeviceCalibration(MeasurementTask task, CalibrationType calibrationType,
        IBode100CommandDefinition config)
    {
        // The input attenuator corrections apply only when that channel's 20 dB attenuator is
        // switched on.
        if (calibrationType == CalibrationType.Channel1InputAttenuator && !config.Channel1Attenuator20dB)
        {
            return;
        }

        if (calibrationType == CalibrationType.Channel2InputAttenuator && !config.Channel2Attenuator20dB)
        {
            return;
        }

        // A calibration configuration set on the task takes precedence over the suite's.
        var calibration = task.MeasurementModeCalibrationConfiguration ??
                          task.MeasurementSuite.MeasurementModeCalibrationConfiguration;

        // Only an explicit false for DeviceGainExternal or DeviceGainInternal skips the matching
        // gain correction.
        if (calibrationType == CalibrationType.Bode100Ch2Gain && calibration.DeviceGainExternal == false)
        {
            return;
        }

        if (calibrationType == CalibrationType.GainPhaseInternalReference && calibration.DeviceGainInternal == false)
        {
            return;
        }

        // Types not marked as gain types in IsGainTypeCache are skipped, so only gain types reach
        // ApplyGainPhaseCalibration.
        if (!IsGainTypeCache[calibrationType])
        {
            return;
        }

        ApplyGainPhaseCalibration(task, calibrationType);
    }
    #endregion
}
