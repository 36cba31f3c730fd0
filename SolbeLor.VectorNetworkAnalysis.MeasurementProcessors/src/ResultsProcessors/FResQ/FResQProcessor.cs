/*
 * Locates a resonance in a swept measurement trace and derives its bandwidth and Q from two cursor
 * frequencies on either side. FindPeak picks the resonance frequency from the trace.
 * UpdateCursorPositions then estimates the trace value at that frequency, turns it into target
 * levels through CreateSearchValues, and searches each side for a cursor frequency. The three
 * frequencies live in instance fields, so the parameterless CalculateValues and
 * CalculateDisplayValues only give results after FindPeak or UpdateCursorPositions has run on the
 * same instance.
 */
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Enumerations;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.ResultsProcessors.FResQ
{
    public class FResQProcessor
    {
        /// <summary>
        /// Factors for magnitude levels: the peak value times 1/√2 is its half-power level, and the
        /// dip value times √2 is the matching level for a dip.
        /// </summary>
        private static readonly double Sqrt2 = Math.Sqrt(2);
        private static readonly double OneDivSqrt2 = 1 / Sqrt2;

        /// <summary>
        /// State shared between calls; each stays null until a search method sets it.
        /// </summary>
        private double? lowerFrequency;
        private double? upperFrequency;
        private double? resonanceFrequency;

        /// <summary>
        /// Calculates the difference and Q-Value from the given values. If the values are missing or not in ascending order then nothing can be calculated.
        /// </summary>
        /// <param name="leftFrequency">The value left of the center value.</param>
        /// <param name="centerFrequency">The center value.</param>
        /// <param name="rightFrequency">The value right of the center value.</param>
        public static (double? LeftFrequency, double? Difference, double? QValue) CalculateValues
            (double? leftFrequency, double? centerFrequency, double? rightFrequency)
        {
            // Lifted comparisons with a null operand are false, so any missing value, equal values
            // or a descending order all end here.
            if (!(leftFrequency < centerFrequency && centerFrequency < rightFrequency))
            {
                return (default, default, default);
            }

            var center = centerFrequency;
            var diff = rightFrequency - leftFrequency;
            // Example: left 99, center 100, right 101 gives a difference of 2 and a Q of 50; the
            // first returned element carries the center frequency.
            var q = center / diff;

            return (center, diff, q);
        }

        /// <summary>
        /// Calculates the resonance frequency and updates the cursor positions.
        /// </summary>
        public (double? LeftFrequency, double? RightFrequency, double? CenterFrequency) FindPeak(
            IEnumerable<IMeasurementTask> values,
            FResQSettings settings)
        {
            if (values == null)
            {
                return (default, default, default);
            }

            // Materialised once so that every later pass, including those in
            // UpdateCursorPositions, sees the same items.
            values = values.ToList();

            try
            {
                // With no measurement at all, the configured center is used as the resonance, and
                // UpdateCursorPositions recognises this case.
                if (values.All(v => v == null))
                {
                    this.resonanceFrequency = settings.CenterFrequency;
                }
                else if (settings.Format == FResQFormats.Phase)
                {
                    // For phase, the resonance is the key FindKey returns for target value 0, or
                    // the configured center when it returns null.
                    this.resonanceFrequency = values
                        .FindKey(
                            0,
                            v => v.GetValue((DisplayFormat)settings.Format, settings.MeasurementType, false),
                            settings.XLog,
                            settings.YLog,
                            settings.IsReverse) ?? settings.CenterFrequency;
                }
                else
                {
                    // OrderBy puts null keys first, so Last yields the point with the highest
                    // value.
                    if (settings.SearchForPeak)
                    {
                        this.resonanceFrequency = values
                            .OrderBy(r => r?.GetValue((DisplayFormat)settings.Format, settings.MeasurementType, false))
                            .Last()?
                            .Frequency;
                    }
                    else
                    {
                        // Ascending order puts the lowest value first; the all-null check above
                        // ensures First finds a non-null entry.
                        this.resonanceFrequency = values
                            .OrderBy(r => r?.GetValue((DisplayFormat)settings.Format, settings.MeasurementType, false))
                            .First(r => r != null)
                            .Frequency;
                    }
                }

                // The cursors are recomputed here so that they follow the new resonance.
                UpdateCursorPositions(values, settings);
            }
            catch (TaskCanceledException)
            {
                // Intentionally left blank.
            }

            // After a cancellation, the fields hold whatever had been set before it.
            return (this.lowerFrequency, this.upperFrequency, this.resonanceFrequency);
        }

        public (double? LeftMarkerFrequency, double? RightMarkerFrequency) UpdateCursorPositions(
            IEnumerable<IMeasurementTask> values,
            FResQSettings settings,
            double? manualResonanceFrequency = default)
        {
            // A manual resonance replaces the found one and is kept for later calls.
            if (manualResonanceFrequency.HasValue)
            {
                this.resonanceFrequency = manualResonanceFrequency.Value;
            }

            values = values.ToList();

            // This is the all-null case from FindPeak: the cursors go a quarter span either side
            // of the center, so center 1000 and span 400 give 900 and 1100.
            if (resonanceFrequency.Equals(settings.CenterFrequency)
                && values.All(v => v == null))
            {
                this.lowerFrequency = settings.CenterFrequency - settings.FrequencySpan / 4;
                this.upperFrequency = settings.CenterFrequency + settings.FrequencySpan / 4;

                return (this.lowerFrequency, this.upperFrequency);
            }

            // These are the nearest samples at or below and at or above the resonance; both are
            // the same sample when the resonance lies exactly on one.
            var pointOverPeak = values
                .Where(r => r?.Frequency <= resonanceFrequency)
                .OrderByDescending(r => r.Frequency)
                .FirstOrDefault();
            var pointUnderPeak = values
                .Where(r => r?.Frequency >= resonanceFrequency)
                .OrderBy(r => r.Frequency)
                .FirstOrDefault();

            var peakValue = pointOverPeak?.GetValue((DisplayFormat)settings.Format, settings.MeasurementType, false);
            var nextRightValue = pointUnderPeak?.GetValue((DisplayFormat)settings.Format, settings.MeasurementType, false);
            var interpolatedFrequency = 0d;

            // Interpolates the trace value at the resonance between its two neighbours, using the
            // log-axis flags; a null resonance gives 0.
            if (peakValue != null && nextRightValue != null
                && !pointOverPeak.Frequency.Equals(pointUnderPeak.Frequency))
            {
                interpolatedFrequency = resonanceFrequency?.Interpolate(
                    pointOverPeak.Frequency,
                    pointUnderPeak.Frequency,
                    settings.XLog,
                    peakValue.Value,
                    nextRightValue.Value,
                    settings.YLog) ?? 0d;
            }
            else
            {
                // Without two distinct neighbours, this uses whichever value exists, or NaN when
                // neither has one.
                interpolatedFrequency = (peakValue ?? nextRightValue) ?? double.NaN;
            }

            // Start and stop may come in either order; reverse records a descending sweep so that
            // each search gets the points in the right order.
            var startFrequency = Math.Min(settings.StartFrequency, settings.StopFrequency);
            var stopFrequency = Math.Max(settings.StartFrequency, settings.StopFrequency);
            var reverse = settings.StopFrequency < settings.StartFrequency;

            var (lowerValue, upperValue) = CreateSearchValues(interpolatedFrequency, settings);

            var rightFrequency = pointUnderPeak?.Frequency;
            var leftFrequency = pointOverPeak?.Frequency;

            // For an ascending sweep, the lower search gets the points in descending frequency
            // order, together with the sweep start and the neighbour above the resonance.
            var lowerFrequency = (!reverse ? values.ToList().AsEnumerable().Reverse() : values).FindKey(
                lowerValue,
                r => r.GetValue((DisplayFormat)settings.Format, settings.MeasurementType, false),
                settings.XLog,
                settings.YLog,
                reverse,
                !reverse,
                resonanceFrequency,
                null,
                startFrequency,
                rightFrequency,
                true);

            // The upper search gets the points in the opposite order, with the neighbour below the
            // resonance and the sweep stop.
            var upperFrequency = (!reverse ? values : values.ToList().AsEnumerable().Reverse()).FindKey(
                upperValue,
                r => r.GetValue((DisplayFormat)settings.Format, settings.MeasurementType, false),
                settings.XLog,
                settings.YLog,
                reverse,
                reverse,
                resonanceFrequency,
                null,
                leftFrequency,
                stopFrequency);

            // A search that returns null leaves that cursor at the sweep edge on its side.
            this.lowerFrequency = lowerFrequency ?? startFrequency;
            this.upperFrequency = upperFrequency ?? stopFrequency;

            return (this.lowerFrequency, this.upperFrequency);
        }

        /// <summary>
        /// Calculates the difference and Q-Value from the current cursor positions.
        /// </summary>
        public (double? LeftFrequency, double? Difference, double? QValue) CalculateValues()
        {
            return CalculateValues(this.lowerFrequency, this.resonanceFrequency, this.upperFrequency);
        }

        /// <summary>
        /// Calculates the difference and Q-Value from the current cursor positions if both lie inside the given frequency range.
        /// </summary>
        public (double? LeftFrequency, double? Difference, double? QValue) CalculateDisplayValues(
            double minFrequency,
            double maxFrequency)
        {
            // A cursor on or beyond either edge hides the result; a null cursor fails both tests
            // and then gets nulls from CalculateValues.
            if (this.lowerFrequency <= Math.Min(minFrequency, maxFrequency)
                || this.upperFrequency >= Math.Max(minFrequency, maxFrequency))
            {
                return (default, default, default);
            }

            return CalculateValues(this.lowerFrequency, this.resonanceFrequency, this.upperFrequency);
        }

        /// <summary>
        /// Maps the trace value at the resonance to the level searched for by each cursor, with the
        /// lower cursor's level first.
        /// </summary>
        private static (double LowerValue, double UpperValue) CreateSearchValues(
            double peakValue,
            FResQSettings settings)
        {
            (double LowerValue, double UpperValue) retVal;

            switch (settings.Format)
            {
                case FResQFormats.Magnitude:
                {
                    if (settings.SearchForPeak)
                    {
                        // For example, a peak magnitude of 0.8 gives about 0.566 on both sides.
                        retVal = (peakValue * OneDivSqrt2, peakValue * OneDivSqrt2);
                    }
                    else
                    {
                        retVal = (peakValue * Sqrt2, peakValue * Sqrt2);
                    }

                    break;
                }
                case FResQFormats.Phase:
                {
                    if (settings.SearchForPeak)
                    {
                        // Phase levels are fixed at ±45 whatever the value, and the sign order
                        // flips between peak and dip.
                        retVal = (45, -45);
                    }
                    else
                    {
                        retVal = (-45, 45);
                    }

                    break;
                }
                default:
                {
                    // Real uses half the peak value or twice the dip value; any other format gives
                    // NaN levels.
                    if (settings.Format == FResQFormats.Real)
                    {
                        if (settings.SearchForPeak)
                        {
                            retVal = (peakValue * 0.5, peakValue * 0.5);
                        }
                        else
                        {
                            retVal = (peakValue * 2, peakValue * 2);
                        }
                    }
                    else
                    {
                        retVal = (double.NaN, double.NaN);
                    }

                    break;
                }
            }

            return retVal;
        }
    }
}
