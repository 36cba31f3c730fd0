/*
 * Turns sparse, per-point tables of level, per-channel attenuation and receiver bandwidth into one
 * value for every measurement point of a sweep. Levels are filled in between table entries, with
 * straight-line interpolation or, for a logarithmic sweep, interpolation against log10 of the
 * point. Each level then goes through the optional converter and the min/max bounds in
 * CorrectLevel. When power limits are given, each level is clamped last into the limit window.
 * Attenuation and bandwidth are not interpolated: each point takes the entry at or below it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Calibration.Serialization;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
namespace SolbeLor.BaseMidLayer.Configuration;

public class ShapedSettings
{
    /// <summary>
    /// Sparse level table keyed by sweep point. When it is null or empty,
    /// GenerateShapedLevelForPoints returns either baseLevel clamped by the power limits or an
    /// empty result.
    /// </summary>
    public IDictionary<double, double> ShapedLevel { get; }
    /// <summary>
    /// Optional. CorrectLevel applies it to every interpolated level before clamping, so
    /// minLevelVpp and maxLevelVpp are compared against its output.
    /// </summary>
    public Func<double, double> ShapedLevelToVppConverter { get; }
    /// <summary>
    /// Per-channel step table: each key's attenuation holds from that point up to the next key.
    /// </summary>
    public IDictionary<Channel, IDictionary<double, Attenuation>> ShapedAttenuator { get; }
    public IDictionary<double, ReceiverBandwidth> ShapedBandwidth { get; }

    public ShapedSettings(
        IDictionary<double, double> shapedLevel = null,
        Func<double, double> shapedLevelToVppConverter = null,
        IDictionary<Channel, IDictionary<double, Attenuation>> shapedAttenuator = null,
        IDictionary<double, ReceiverBandwidth> shapedBandwidth = null)
    {
        this.ShapedLevel = shapedLevel;
        this.ShapedLevelToVppConverter = shapedLevelToVppConverter;
        this.ShapedAttenuator = shapedAttenuator;
        this.ShapedBandwidth = shapedBandwidth;
    }

    /// <summary>
    /// Gives each measurement point its level from shapedLevel, or baseLevel where the point has no
    /// entry, clamped into the power-limit window. Null or empty limits return shapedLevel
    /// unchanged.
    /// </summary>
    public static ImmutableDictionary<double, double> GenerateShapedLevelForPowerLimits(ImmutableList<double> measurementPoints, double baseLevel, ImmutableDictionary<double, double> shapedLevel, 
       Dictionary<double, PowerLimitsPoint> powerLimits, double? minLevelVpp = null, double? maxLevelVpp = null)
    {
        if (powerLimits == null || powerLimits.Count <= 0)
        {
            return shapedLevel;
        }
        
        ImmutableDictionary<double, double>.Builder shapedLevelPoints = ImmutableDictionary<double, double>.Empty.ToBuilder();

        measurementPoints.ForEach(p =>
        {
            // Builder.Add throws if measurementPoints holds the same point twice.
            shapedLevelPoints.Add(p, GetLevelForPoint(p, shapedLevel.TryGetValue(p, out double level) ? level : baseLevel, powerLimits));
        });
        
        return shapedLevelPoints.ToImmutable();
    }

    public static double GetLevelForPoint(double point, double currentLevel, Dictionary<double, PowerLimitsPoint> powerLimits)
    {
        (IInterpolation min, IInterpolation max) = GetPowerLimits(powerLimits);
        // Clamps currentLevel between the interpolated min and max limits at this point. Math.Max
        // is applied last, so if the min limit is above the max limit, the min limit wins.
        double nextLevel = Math.Max(min.Interpolate(point).ToVpp(), Math.Min(max.Interpolate(point).ToVpp(), currentLevel));
        return nextLevel;
    }

    public ImmutableDictionary<double, double> GenerateShapedLevelForPoints(ImmutableList<double> measurementPoints, SweepMode sweepMode, 
        double baseLevel, 
        double? minLevelVpp = null, 
        double? maxLevelVpp = null, 
        Dictionary<double, PowerLimitsPoint> powerLimits = null)
    {
        if (ShapedLevel == null || ShapedLevel.Count < 1)
        {
            if (powerLimits != null)
            {
                return GenerateShapedLevelForPowerLimits(measurementPoints: measurementPoints, baseLevel: baseLevel, ImmutableDictionary<double, double>.Empty, powerLimits: powerLimits, minLevelVpp: minLevelVpp, maxLevelVpp: maxLevelVpp);
            }

            return ImmutableDictionary<double, double>.Empty;
        }

        // Min and Max throw on an empty measurementPoints list.
        var firstMeasurementPoint = measurementPoints.Min();
        var lastMeasurementPoint = measurementPoints.Max();

        var firstShapedPoint = ShapedLevel.Min(kvp => kvp.Key);
        var lastShapedPoint = ShapedLevel.Max(kvp => kvp.Key);

        var shapedLevels = ShapedLevel.ToDictionary(x => x.Key, x => x.Value);

        var shapedLevelAllPoints = ImmutableDictionary<double, double>.Empty.ToBuilder();

        if (firstShapedPoint > firstMeasurementPoint)
        {
            shapedLevels.Add(firstMeasurementPoint, ShapedLevel[firstShapedPoint]);
        }

        if (lastShapedPoint < lastMeasurementPoint)
        {
            shapedLevels.Add(lastMeasurementPoint, ShapedLevel[lastShapedPoint]);
        }
        
        Log.Write(() => $"GenerateShapedLevelForPoints: {nameof(sweepMode)} = {sweepMode}");

        // Every mode other than Logarithmic uses linear interpolation over the point values.
        if (sweepMode != SweepMode.Logarithmic)
        {
            // Sorted by key so the spline's x values go in ascending order.
            var sortedShapedLevels = shapedLevels.OrderBy(x => x.Key).ToList();
            var interpolation = Interpolate.Linear(sortedShapedLevels.Select(kv => kv.Key), sortedShapedLevels.Select(kv => kv.Value));
            measurementPoints.ForEach(p =>
            {
                shapedLevelAllPoints.Add(p, CorrectLevel(interpolation.Interpolate(p), minLevelVpp, maxLevelVpp));
            });
        }
        else
        {
            measurementPoints.ForEach(p =>
            {
                InterpolateLogarithmicSweepLevel(p, shapedLevels, shapedLevelAllPoints, minLevelVpp, maxLevelVpp);
            });
        }

        if (powerLimits != null)
        {
            return GenerateShapedLevelForPowerLimits(measurementPoints: measurementPoints, baseLevel: baseLevel, shapedLevelAllPoints.ToImmutable(), powerLimits: powerLimits, minLevelVpp: minLevelVpp, maxLevelVpp: maxLevelVpp);
        }
        
        return shapedLevelAllPoints.ToImmutable();
    }

    /// <summary>
    /// Interpolates linearly in log10 of the point between the two nearest table entries, then adds
    /// the corrected result to builder. All keys and the point must be positive for Math.Log10 to
    /// give finite values.
    /// </summary>
    internal void InterpolateLogarithmicSweepLevel(double point, IDictionary<double, double> values, IDictionary<double, double> builder, double? minLevelVpp = null, double? maxLevelVpp = null)
    {
        // These queries throw if no key lies on one side of point. GenerateShapedLevelForPoints
        // prevents that by extending the table to the first and last measurement points.
        var lowerPoint = values.Where(kvp => kvp.Key <= point).Max(kvp => kvp.Key);
        var higherPoint = values.Where(kvp => kvp.Key >= point).Min(kvp => kvp.Key);

        // The point is itself a table key, so its value is used directly. This also avoids
        // dividing by zero below.
        if (lowerPoint.Equals(higherPoint))
        {
            builder.Add(point, CorrectLevel(values[point], minLevelVpp, maxLevelVpp));
            return;
        }

        var lowerLog10 = Math.Log10(lowerPoint);
        var higherLog10 = Math.Log10(higherPoint);

        var lowerValue = values[lowerPoint];
        var higherValue = values[higherPoint];

        var slope = (higherValue - lowerValue) / (higherLog10 - lowerLog10);
        // Example: entries 10→1 and 1000→3 give log10 values 1 and 3, slope (3−1)/2 = 1 and offset
        // (3·1−1·3)/2 = 0. Point 100 then gets 1·2+0 = 2.
        var offset = (higherLog10 * lowerValue - lowerLog10 * higherValue) / (higherLog10 - lowerLog10);

        builder.Add(point, CorrectLevel(slope * Math.Log10(point) + offset, minLevelVpp, maxLevelVpp));
    }

    /// <summary>
    /// Converts the level, then clamps it to the optional bounds. Example: level 5, a converter
    /// that doubles, and max 8 give 10, which returns 8.
    /// </summary>
    internal double CorrectLevel(double level, double? minLevelVpp, double? maxLevelVpp)
    {
        double correctedLevelVpp = level;
        if (ShapedLevelToVppConverter != null) 
        {
            correctedLevelVpp = ShapedLevelToVppConverter(level);
        }

        // A comparison with a null bound is false, so a missing bound skips that clamp.
        if (correctedLevelVpp < minLevelVpp)
        {
            return minLevelVpp.Value;
        }
        if (correctedLevelVpp > maxLevelVpp)
        {
            return maxLevelVpp.Value;
        }

        return correctedLevelVpp;
    }

    internal ImmutableDictionary<Channel, ImmutableDictionary<double, Attenuation>> GetShapedAttenuator(
        ImmutableList<double> measurementPoints)
    {
        if (ShapedAttenuator == null || ShapedAttenuator.Count < 1)
        {
            return ImmutableDictionary<Channel, ImmutableDictionary<double, Attenuation>>.Empty;
        }

        // Throws on an empty measurementPoints list when a table is present.
        var firstMeasurementPoint = measurementPoints.Min();

        // A missing CH1 or CH2 table passes this check. A present one must begin at or before the
        // first measurement point, or the lookup below would find no entry for the early points.
        var channel1StartsBeforeSweepStart =
            !ShapedAttenuator.ContainsKey(Channel.CH1) ||
            ShapedAttenuator[Channel.CH1].Min(kvp => kvp.Key) <= firstMeasurementPoint;

        var channel2StartsBeforeSweepStart =
            !ShapedAttenuator.ContainsKey(Channel.CH2) ||
            ShapedAttenuator[Channel.CH2].Min(kvp => kvp.Key) <= firstMeasurementPoint;

        if (!channel1StartsBeforeSweepStart || !channel2StartsBeforeSweepStart)
        {
            throw new InvalidOperationException(Exceptions.ShapedPointsToHigh);
        }

        ImmutableDictionary<Channel, ImmutableDictionary<double, Attenuation>>.Builder shapedAttenuators = ImmutableDictionary<Channel, ImmutableDictionary<double, Attenuation>>.Empty.ToBuilder();

        foreach (var channel in ShapedAttenuator)
        {
            var channelDic = ImmutableDictionary<double, Attenuation>.Empty.ToBuilder();
            measurementPoints.ForEach(p =>
                            {
                                // Step hold: the greatest key at or below p decides. With keys
                                // 100→A and 500→B, point 300 gets A and point 500 gets B.
                                channelDic.Add(p,
                                    channel.Value[channel.Value.Where(kvp => kvp.Key <= p).Max(kvp => kvp.Key)]);
                            }
                        );
            shapedAttenuators.Add(channel.Key, channelDic.ToImmutable());
        }

        return shapedAttenuators.ToImmutable();
    }

    internal ImmutableDictionary<double, ReceiverBandwidth> GetShapedBandwidth(
        ImmutableList<double> measurementPoints)
    {
        if (ShapedBandwidth == null || ShapedBandwidth.Count < 1)
        {
            return ImmutableDictionary<double, ReceiverBandwidth>.Empty;
        }

        var firstMeasurementPoint = measurementPoints.Min();

        // Same precondition as for attenuation: the table must begin at or before the first
        // measurement point.
        var shapedBandwidthStartsBeforeSweepStart = ShapedBandwidth.Min(kvp => kvp.Key) <= firstMeasurementPoint;

        if (!shapedBandwidthStartsBeforeSweepStart)
        {
            throw new InvalidOperationException(Exceptions.ShapedPointsToHigh);
        }
        
        ImmutableDictionary<double, ReceiverBandwidth>.Builder shapedBandwidth = 
            ImmutableDictionary<double, ReceiverBandwidth>.Empty.ToBuilder();
        measurementPoints.ForEach(p =>
            {
                // Same step-hold lookup as GetShapedAttenuator, over a single table.
                shapedBandwidth.Add(p,
                    ShapedBandwidth[ShapedBandwidth.Where(kvp => kvp.Key <= p).Max(kvp => kvp.Key)]);
            }
        );
        
        return shapedBandwidth.ToImmutable();
    }

    /// <summary>
    /// Keyed by the dictionary instance, since Dictionary keeps reference equality. The same
    /// instance reuses its interpolations, so changes made to its contents after the first lookup
    /// are not seen. No entry is ever removed here.
    /// </summary>
    private static readonly ConcurrentDictionary<Dictionary<double, PowerLimitsPoint>, (IInterpolation MinInterpolation, IInterpolation MaxInterpolation)> PowerLimitsCache = new();

    private static (IInterpolation MinInterpolation, IInterpolation MaxInterpolation) GetPowerLimits(Dictionary<double, PowerLimitsPoint> powerLimits)
    {
        // Under concurrent calls GetOrAdd can run this factory more than once, but only one result
        // is stored.
        return PowerLimitsCache.GetOrAdd(powerLimits, _ =>
        {
            // Sorted by key, and both splines share these x values. Min and max power are each
            // interpolated linearly between limit points.
            var sortedPowerLimits = powerLimits.OrderBy(i => i.Key).ToList();

            IInterpolation min = Interpolate.Linear(
                sortedPowerLimits.Select(i => i.Key), 
                sortedPowerLimits.Select(i => i.Value.MinPower));
            
            IInterpolation max = Interpolate.Linear(
                sortedPowerLimits.Select(i => i.Key), 
                sortedPowerLimits.Select(i => i.Value.MaxPower));

            return (min, max);
        });
    }
}
