/*
 * Derives stability margins of a loop response from swept complex measurement samples.
 * FindStabilityMargin finds three frequencies and stores them in instance fields: the sample
 * nearest a point on the real axis, the magnitude search at 0 dB, and the phase search at 0 or
 * -180 degrees. CalculateStabilityMargins reads those fields unless given overrides. It then
 * evaluates phase, gain and distance margins at those frequencies from interpolated sample values,
 * so the finder must run first or the frequencies must be passed in.
 */
using System.Dynamic;
using System.Numerics;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Enumerations;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Helper;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.ResultsProcessors.StabilityMargin;

public class StabilityMarginProcessor
{
    /// <summary>
    /// Frequency of the sample nearest the instability point, kept between calls and read by both
    /// CalculateStabilityMargins and UpdateFrequencyPositions.
    /// </summary>
    private double frequencyStabilityMargin;

    public static readonly double ZeroCrossingHysteresisMagnitudeDecibel = 1.0;

    public static readonly double ZeroCrossingHysteresisPhaseDegree = 2.0;

    /// <summary>
    /// Set by UpdateFrequencyPositions and reused by CalculateStabilityMargins when no override
    /// frequency is passed.
    /// </summary>
    private double frequencyGainMargin;

    private double frequencyPhaseMargin;

    private double? gainMargin;

    private double? phaseMargin;

    private double? stabilityMargin;

    /// <summary>
    /// Returns the three stored frequencies, not margin values, despite the tuple names.
    /// </summary>
    public (double? stabilityMargin, double? gainMargin, double? phaseMargin)
        FindStabilityMargin(IEnumerable<IMeasurementTask> values, StabilityMarginSettings settings)
    {
        
        values = values.ToList();
        var instabilityPoint = new Complex(settings.InstabilityPointReal, 0);

        // Non-null samples are ranked by the distance of their complex result from the point; with
        // no such sample the stored frequency keeps its previous value.
        var stabilityMarginFrequency = values.Where(v =>
            {
                return v is not null;
            })
            .OrderBy(v => (instabilityPoint - v.Result).Magnitude)
            .FirstOrDefault()?.Frequency;
        if (stabilityMarginFrequency is not null)
            frequencyStabilityMargin = (double)stabilityMarginFrequency;

        UpdateFrequencyPositions(values, settings);

        return (frequencyStabilityMargin, frequencyGainMargin, frequencyPhaseMargin);
    }

    /// <summary>
    /// Each frequency argument that is given overwrites the stored field, so later calls reuse it;
    /// null arguments keep the stored value.
    /// </summary>
    public (double? phaseMargin, double? gainMargin, double? stabilityMargin)
        CalculateStabilityMargins(IEnumerable<IMeasurementTask> values, StabilityMarginSettings settings,
            double? phaseMarginFrequency = null, double? gainMarginFrequency = null, double? stabilityMarginFrequency=null)
    {
        values = values.ToList();
        frequencyPhaseMargin = phaseMarginFrequency ?? frequencyPhaseMargin;
        frequencyGainMargin = gainMarginFrequency ?? frequencyGainMargin;
        frequencyStabilityMargin=stabilityMarginFrequency?? frequencyStabilityMargin;

        var verificationValueForPhaseMargin = GetValueForFrequency(values, frequencyPhaseMargin, DisplayFormat.MagnitudeDB, settings);
        // Phase margin is reported only when the magnitude at its frequency lies within the
        // hysteresis window around 0 dB; a missing magnitude counts as 1.0 dB.
        if (Math.Abs(verificationValueForPhaseMargin ?? 1.0) < settings.ZeroCrossingHysteresisMagnitudeDecibel)
        {
            var calculatedPhaseMargin = GetValueForFrequency(values, frequencyPhaseMargin, DisplayFormat.PhaseDegree, settings);
            // For a negative instability point the phase is shifted by 180, so -135 degrees gives
            // a 45 degree margin.
            phaseMargin = settings.InstabilityPointReal < 0 ? calculatedPhaseMargin + 180 : calculatedPhaseMargin;
        }
        else
            phaseMargin = null;

        var verificationValueForGainMargin = GetValueForFrequency(values, frequencyGainMargin, DisplayFormat.PhaseDegree, settings);
        var verificationValueForGainMarginForCalculation =Math.Abs(verificationValueForGainMargin ?? 1.0);
        // The absolute phase must be near 0 degrees for a non-negative point, or near 180 for a
        // negative one; -179 degrees gives |179-180| = 1, inside a hysteresis of 2.
        if (settings.InstabilityPointReal >= 0 && Math.Abs(verificationValueForGainMarginForCalculation) < settings.ZeroCrossingHysteresisPhaseDegree ||
            settings.InstabilityPointReal < 0 && Math.Abs(verificationValueForGainMarginForCalculation - 180) < settings.ZeroCrossingHysteresisPhaseDegree)
        {
            gainMargin = GetValueForFrequency(values, frequencyGainMargin, DisplayFormat.MagnitudeDB, settings);
            // Only a negative dB value counts as a margin: -6 dB becomes 6, while zero or positive
            // gain yields null.
            gainMargin = gainMargin < 0 ? Math.Abs((double)gainMargin) : null;
        }
        else
            gainMargin = null;

        var realValue = GetValueForFrequency(values, frequencyStabilityMargin, DisplayFormat.Real, settings);
        var imaginaryValue = GetValueForFrequency(values, frequencyStabilityMargin, DisplayFormat.Imaginary, settings);

        // With an instability point of -1 and a response of -0.5+0.5i, the margin is about 0.707.
        if (realValue is not null && imaginaryValue is not null)
            stabilityMargin = (new Complex(settings.InstabilityPointReal, 0) - new Complex((double)realValue, (double)imaginaryValue)).Magnitude;
        else
            stabilityMargin = null;

        return (phaseMargin, gainMargin, stabilityMargin);
    }

    private static double? GetValueForFrequency(IEnumerable<IMeasurementTask> values, double frequency,
        DisplayFormat format, StabilityMarginSettings settings)
    {
        values = values.Where(instance => instance is not null).ToList();
        // The target is bracketed by the highest frequency at or below it and the lowest strictly
        // above it. With samples at 10, 20 and 30, a target of 25 gives 20 and 30, but a target of
        // 30 has no upper bracket and returns null.
        var lowerTestFrequency = values.Max(r => r?.Frequency <= frequency ? r.Frequency : (double?)null);
        var upperTestFrequency = values.Min(r => r?.Frequency > frequency ? r.Frequency : (double?)null);

        if (lowerTestFrequency is null || upperTestFrequency is null)
        {
            return null;
        }
        else if (lowerTestFrequency.Equals(frequency))
        {
            return values.FirstOrDefault(v => v.Frequency.Equals(frequency))!.GetValue(format, settings.MeasurementType);
        }
        else
        {
            var lowerValue = values.OrderByDescending(v => v.Frequency).FirstOrDefault(v =>v.Frequency <= lowerTestFrequency)!.GetValue(format, settings.MeasurementType);
            var upperValue = values.OrderBy(v => v.Frequency).FirstOrDefault(v => v.Frequency >= upperTestFrequency)!.GetValue(format, settings.MeasurementType);

            if (upperValue is null || lowerValue is null)
                return null;

            // XLog and YLog select logarithmic frequency and value axes for the interpolation.
            return frequency.Interpolate(lowerTestFrequency.Value, upperTestFrequency.Value, settings.XLog, (double)lowerValue, (double)upperValue, settings.YLog);
        }
    }

    private void UpdateFrequencyPositions(IEnumerable<IMeasurementTask> values, StabilityMarginSettings settings)
    {
        values = values.ToList();
        // With no usable samples and the stability frequency at the center, placeholders a quarter
        // span either side are used: center 1000 and span 400 give 900 and 1100. An empty list
        // also counts as all null.
        if (frequencyStabilityMargin.Equals(settings.CenterFrequency))
        {
            if (values.All(v => v is null))
            {
                frequencyPhaseMargin = settings.CenterFrequency - settings.FrequencySpan / 4;
                frequencyGainMargin = settings.CenterFrequency + settings.FrequencySpan / 4;
                return;
            }
        }

        // The magnitude search uses a target of 0 dB; a found frequency becomes the phase-margin
        // frequency, otherwise the previous one stays.
        var frequency = values.FindKey(0, v => v.GetValue(DisplayFormat.MagnitudeDB, settings.MeasurementType),
        settings.XLog, settings.YLog, settings.IsReverse);

        if (frequency is not null)
            frequencyPhaseMargin = (double)frequency;

        // The phase target is -180 for a negative instability point and 0 otherwise. The search
        // also receives the magnitude-search frequency, and the start frequency is used when
        // nothing is found.
        var value = settings.InstabilityPointReal < 0 ? -180 : 0;
        frequency = values.FindKey(value, v => v.GetValue(DisplayFormat.PhaseDegree, settings.MeasurementType),
            settings.XLog, settings.YLog, settings.IsReverse, false, null, frequency, null, null, false, 180);

        frequencyGainMargin = (double)(frequency ?? settings.StartFrequency);
    }
}
