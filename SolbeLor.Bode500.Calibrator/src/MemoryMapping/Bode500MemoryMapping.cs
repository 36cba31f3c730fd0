using System.Collections.Generic;
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseCalibrator.MemoryMapping;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Bode500.MidLayer.Calibration.Enumerations;

namespace SolbeLor.Bode500.Calibrator.MemoryMapping;

/// <summary>
/// Calibration values of a Bode 500. The device keeps them in its XML calibration data, not in a
/// flash image: the memory stays empty, every value and every collection entry keeps its value
/// itself, and the calibrator synchronizes them with the XML document.
/// </summary>
internal sealed class Bode500MemoryMapping : MemoryMappingBase
{
    public Bode500MemoryMapping(IEngine engine) : base(engine)
    {
        ImpedanceCalibrationAlpha = new GainPhaseMemoryCollection<double>(this, 0, int.MaxValue);
        ImpedanceCalibrationRR = new GainPhaseMemoryCollection<double>(this, 0, int.MaxValue);
        ImpedanceCalibrationRF = new GainPhaseMemoryCollection<double>(this, 0, int.MaxValue);
        InputAttenuatorDeviationsCh1 = new GainPhaseMemoryCollection<double>(this, 0, int.MaxValue);
        InputAttenuatorDeviationsCh2 = new GainPhaseMemoryCollection<double>(this, 0, int.MaxValue);
        DirectPathAttenuatorDeviationsCh1 = new GainPhaseMemoryCollection<double>(this, 0, int.MaxValue);
        DirectPathAttenuatorDeviationsCh2 = new GainPhaseMemoryCollection<double>(this, 0, int.MaxValue);
        GainPhaseCorrectionValues = new GainPhaseMemoryCollection<double>(this, 0, int.MaxValue);
        GainPhaseInternalCorrectionValues = new GainPhaseMemoryCollection<double>(this, 0, int.MaxValue);
        DcCorrectionValues = new GainPhaseMemoryCollection<DcCalibrationValue>(this, 0, int.MaxValue);
        DcCorrectionFineAdjustmentValues = new GainPhaseMemoryCollection<double>(this, 0, int.MaxValue);
    }

    /// <summary> Frequencies of the channel gain calibration (conversion factors and frequency responses) </summary>
    public IEnumerable<double> ChannelGainCalibrationFrequencies { get; set; } = [];

    /// <summary> DC compensation values of the source </summary>
    public IEnumerable<DcCalibrationValue> DcCalibrationValues { get; set; } = [];

    /// <summary> Output levels of the fine adjustment of the DC compensation </summary>
    public IEnumerable<double> DcCalibrationFineAdjustmentLevels { get; set; } = [];

    public override void Initialize()
    {
        ImpedanceCalibrationAlpha.Fill(ImpedanceCalibrationFrequencies);
        ImpedanceCalibrationRR.Fill(ImpedanceCalibrationFrequencies);
        ImpedanceCalibrationRF.Fill(ImpedanceCalibrationFrequencies);
        InputAttenuatorDeviationsCh1.Fill(InputAttenuatorCalibrationFrequencies);
        InputAttenuatorDeviationsCh2.Fill(InputAttenuatorCalibrationFrequencies);
        DirectPathAttenuatorDeviationsCh1.Fill(LinearPathCalibrationFrequencies);
        DirectPathAttenuatorDeviationsCh2.Fill(LinearPathCalibrationFrequencies);
        GainPhaseCorrectionValues.Fill(GainPhaseCalibrationFrequencies);
        GainPhaseInternalCorrectionValues.Fill(GainPhaseInternalCalibrationFrequencies);
        DcCorrectionValues.Fill(DcCalibrationValues);
        DcCorrectionFineAdjustmentValues.Fill(DcCalibrationFineAdjustmentLevels);
    }

    #region overrides of MemoryMappingBase

    public override uint DeviceRevision { get; set; }

    public override uint DeviceOption { get; set; }

    public override string DeviceSerialNumber { get; set; }

    public override string BoardSerialNumber { get; set; }

    public override double FrequencyMin { get; set; }

    public override double FrequencyMax { get; set; }

    public override double PowerMin { get; set; }

    public override double PowerMax { get; set; }

    public override double QuartzFrequency { get; set; }

    /// <summary> Deviation of the quartz frequency in ppm </summary>
    public override double ClockDeviation { get; set; }

    public override double AdcClockDeviation { get; set; }

    public override double SourceAttenuatorDeviation5dB { get; set; }

    public override double SourceAttenuatorDeviation10dB { get; set; }

    public override double SourceAttenuatorDeviation20dB { get; set; }

    public override double SourcePowerDeviation { get; set; }

    public override double DdsReferenceDeviation { get; set; }

    public override uint OverloadChannel1Adc { get; set; }

    public override uint OverloadChannel1AnalogueMultiplier { get; set; }

    public override double OffsetChannel1 { get; set; }

    public override uint OverloadChannel2Adc { get; set; }

    public override uint OverloadChannel2AnalogueMultiplier { get; set; }

    public override double OffsetChannel2 { get; set; }

    public override double DetectorOffsetCh1 { get; set; }

    public override double DetectorOffsetCh2 { get; set; }

    /// <summary> Offset of the ADC used for the DC compensation of the source (Nz) </summary>
    public override uint DcCalibrationOffset { get; set; }

    #endregion

    /// <summary> Delay of the gain/phase correction with external reference in s </summary>
    public double GainCorrectionDelay { get; set; }

    /// <summary> Delay of the gain/phase correction with internal reference in s </summary>
    public double GainCorrectionInternalDelay { get; set; }

    /// <summary> Time constant of the AC coupling of channel 1 in s </summary>
    public double ACInputTimeCh1 { get; set; }

    /// <summary> Time constant of the AC coupling of channel 2 in s </summary>
    public double ACInputTimeCh2 { get; set; }
}
