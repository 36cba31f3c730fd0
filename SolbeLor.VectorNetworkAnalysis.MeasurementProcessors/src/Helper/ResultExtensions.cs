/*
 * Reads a chosen display format out of a measurement result and searches swept measurement tasks
 * for the frequency at which a value is reached. GetValue selects the typed result for a
 * measurement type and hands it to GetFormat. GetFormat maps each format to a result property, or
 * to a private helper that checks the measurement type and casts the result. FindKey filters and
 * orders tasks by frequency, then LoopValues walks them. It brackets the target between a lower
 * and an upper point and interpolates the frequency, optionally keeping only crossings on one side
 * of a resonance frequency.
 */
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Enumerations;
using System.Diagnostics.CodeAnalysis;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Helper
{
    public static class ResultExtensions
    {
        public static double? GetFormat(this IResult result, DisplayFormat format, MeasurementType measurementType, bool useUnwrappedPhase = false)
        {
            // Type-specific formats (series, parallel, reflection, Q, tan delta) go to helpers
            // that throw InvalidMeasurementModeException when measurementType does not match, and
            // any unlisted format throws too. useUnwrappedPhase affects only PhaseDegree and
            // PhaseRadian; PhaseDegreeUnwrapped is always unwrapped.
            return format switch
            {
                DisplayFormat.Magnitude => result.Magnitude,
                DisplayFormat.MagnitudeDB => result.MagnitudeDB,
                DisplayFormat.PhaseDegree => useUnwrappedPhase ? result.UnwrappedPhaseDegree : result.PhaseDegree,
                DisplayFormat.PhaseDegreeUnwrapped => result.UnwrappedPhaseDegree,
                DisplayFormat.PhaseRadian => useUnwrappedPhase ? result.UnwrappedPhaseRadian : result.PhaseRadian,
                DisplayFormat.Real => result.Real,
                DisplayFormat.Imaginary => result.Imaginary,
                DisplayFormat.Tg => result.Tg,
                DisplayFormat.QTg => result.QTg,
                DisplayFormat.Rs => GetImpedanceFormatOrThrow(result, format, measurementType),
                DisplayFormat.Ls => GetImpedanceFormatOrThrow(result, format, measurementType),
                DisplayFormat.Cs => GetImpedanceFormatOrThrow(result, format, measurementType),
                DisplayFormat.Rp => GetAdmittanceFormatOrThrow(result, format, measurementType),
                DisplayFormat.Lp => GetAdmittanceFormatOrThrow(result, format, measurementType),
                DisplayFormat.Cp => GetAdmittanceFormatOrThrow(result, format, measurementType),
                DisplayFormat.VSWR => GetReflectionFormatOrThrow(result, format, measurementType),
                DisplayFormat.SmithReal => GetReflectionFormatOrThrow(result, format, measurementType),
                DisplayFormat.SmithImaginary => GetReflectionFormatOrThrow(result, format, measurementType),
                DisplayFormat.Q => GetQualityFactor(result, measurementType, format),
                DisplayFormat.TanDelta => GetTanDelta(result, measurementType, format),
                _ => ThrowOnInvalidFormat(format),
            };
        }
        
        /// <summary>
        /// The same measurementType both selects the part of the result and gates the type-specific
        /// formats read from it.
        /// </summary>
        public static double? GetValue(this IMeasurementResult result, DisplayFormat format, MeasurementType measurementType, bool useUnwrappedPhase = false)
        {
            return result.GetTypeResult(measurementType).GetFormat(format, measurementType, useUnwrappedPhase);
        }

        /// <summary>
        /// Returns the frequency at which getValue reaches value, or null when no task survives
        /// filtering or no crossing is accepted.
        /// </summary>
        public static double? FindKey(this IEnumerable<IMeasurementTask> values, double value, Func<IMeasurementTask, double?> getValue, bool xLog, bool yLog, bool isReverse,
            bool searchLeftValue = false, double? resonanceFrequency = null, double? startKey = null, double? rangeStart = null, double? rangeEnd = null, bool searchTopDown = false,
            double? discontinuityThreshold = null)
        {
            // The range applies only when both bounds are set, and both are inclusive; with a
            // single bound the range is ignored and startKey, if any, is used alone.
            if (rangeStart != null && rangeEnd != null)
            {
                values = values.Where(v => v != null && v.Frequency >= rangeStart.Value && v.Frequency <= rangeEnd.Value);

                // Inside a range, startKey narrows only when strictly between the bounds, and then
                // inclusively: isReverse keeps frequencies up to startKey, otherwise from startKey
                // upward.
                if (startKey != null
                    && startKey > rangeStart
                    && startKey < rangeEnd)
                {
                    values = isReverse ? values.Where(i => i.Frequency <= startKey.Value) : values.Where(i => i.Frequency >= startKey.Value);
                }
            }
            else if (startKey != null)
            {
                // Without a range, startKey is exclusive: for startKey 5 with isReverse, a task at
                // 5 is dropped and only lower frequencies remain. isReverse picks the side, not
                // the walking order.
                values = isReverse
                    ? values.Where(i => i != null && i.Frequency < startKey.Value).OrderBy(r => r.Frequency)
                    : values.Where(i => i != null && i.Frequency > startKey.Value).OrderBy(r => r.Frequency);
            }

            else
            {
                values = values.Where(v => v != null);
            }

            // Materializing once lets the emptiness check and the sort share a single evaluation
            // of the deferred filters.
            var tasks = values as IMeasurementTask[] ?? values.ToArray();
            if (!tasks.Any())
            {
                return null;
            }
            
            // Walking order is set only by searchTopDown, so a descending walk meets the crossing
            // nearest the upper frequency first.
            values = searchTopDown ? tasks.OrderByDescending(x => x.Frequency) : tasks.OrderBy(r => r.Frequency);

            return values.LoopValues(getValue, xLog, yLog, value, searchLeftValue, resonanceFrequency, discontinuityThreshold);
        }

        /// <summary>
        /// Keeps the latest point below value as left and the latest above as right. Returns the
        /// interpolated frequency of the first bracket that passes the resonance checks, or null
        /// with fewer than two tasks or no accepted bracket.
        /// </summary>
        public static double? LoopValues(this IEnumerable<IMeasurementTask> values, Func<IMeasurementTask, double?> getValue, bool xLog, bool yLog, double value,
            bool searchLeftValue, double? resonanceFrequency, double? discontinuityThreshold = null)
        {
            double? left = null;
            double? right = null;
            IMeasurementTask leftRow = null;
            IMeasurementTask rightRow = null;

            var valuesList = values.ToList();

            if (valuesList.Count < 2)
            {
                return null;
            }

            // ReSharper disable once ConvertToLocalFunction
            Func<IMeasurementTask, double?> getSmoothedValue = r =>
            {
                return getValue(r);
            };

            // Holds the last non-null value seen, so rows without a value do not break the jump
            // measurement.
            double? previousSmoothedValue = null;
            
            foreach (var row in valuesList)
            {
                var smoothedValue = getSmoothedValue.Invoke(row);
                // Rows without a value neither reset the brackets nor update the previous value.
                if (smoothedValue == null)
                {
                    continue;
                }
                
                double? difference = previousSmoothedValue == null ? null : Math.Abs(smoothedValue.Value - previousSmoothedValue.Value);
                previousSmoothedValue = smoothedValue;

                // A null difference or a null threshold makes this false, so resets happen only
                // when both are set. With threshold 10, values 2 then 15 clear both brackets so no
                // interpolation spans the jump; the next row is then compared with 15.
                if (difference > discontinuityThreshold)
                {
                    left = null;
                    right = null;
                    continue;
                }

                // Value might be negative
                if (smoothedValue.Equals(value))
                {
                    return row.Frequency;
                }

                // A row below the target sets left and one above sets right, each replacing the
                // earlier one; for target 3, values 1 then 5 give left 1 and right 5.
                if (smoothedValue.Value < value)
                {
                    left = smoothedValue.Value;
                    leftRow = row;
                }
                else if (smoothedValue.Value > value)
                {
                    right = smoothedValue;
                    rightRow = row;
                }

                // Interpolation waits until the target is bracketed from both sides, in either
                // order along the frequency axis.
                if (!left.HasValue || !right.HasValue)
                {
                    continue;
                }

                // merged the resonance finding with the normal search so that it cannot happen in which one isn't set>>found nothing
                if (resonanceFrequency == null)
                {
                    // Return interpolated value, regardless of whether direction is increased or decreased
                    return CommonExtensions.Interpolate(value,
                        left.Value, right.Value,
                        yLog,
                        leftRow.Frequency, rightRow.Frequency,
                        xLog);
                }
                
                // so if the value is not between our assumed left and right value to be on the correct reasonance peak>>then we have to search again
                if (Math.Min(right.Value, left.Value) > value || Math.Max(right.Value, left.Value) < value)
                {
                    // previousSmoothedValue already equals the current row's value here, so the
                    // searched side's bracket takes that value while its row stays the earlier
                    // one.
                    if (searchLeftValue)
                    {
                        // so left value wasnt the best>> set it to a valid value
                        left = previousSmoothedValue;
                    }
                    else
                    {
                        right = previousSmoothedValue;
                    }

                    continue;
                }


                // leftRow and rightRow supply the frequencies and need not be in ascending order;
                // xLog and yLog are passed through unchanged.
                var result = CommonExtensions.Interpolate(value,
                    left.Value, right.Value,
                    yLog,
                    leftRow.Frequency, rightRow.Frequency,
                    xLog);

                // When searching left, only a crossing strictly below resonanceFrequency is
                // accepted; otherwise left takes the current value and the walk goes on.
                if (searchLeftValue && (result >= resonanceFrequency))
                {
                    left = previousSmoothedValue;
                    continue;
                }

                // This branch resets right, the bracket on the side being searched.
                if (!searchLeftValue && (result <= resonanceFrequency))
                {
                    right = previousSmoothedValue;
                    continue;
                }

                // Reached only with a resonance frequency and a crossing strictly on the searched
                // side of it.
                return result;
            }

            // No crossing was accepted, for example when every value stays on one side of the
            // target.
            return null;
        }

        private static double? GetImpedanceFormatOrThrow(this IResult result, DisplayFormat format, MeasurementType measurementType)
        {
            switch (format)
            {
                case DisplayFormat.Rs:
                    // The measurementType check comes before the cast, so a mismatched type throws
                    // InvalidMeasurementModeException; the cast still relies on result really
                    // being an ImpedanceResult.
                    return measurementType == MeasurementType.Impedance ? ((ImpedanceResult) result).Rs : ThrowOnInvalidFormat(format);
                case DisplayFormat.Ls:
                    return measurementType == MeasurementType.Impedance ? ((ImpedanceResult)result).Ls : ThrowOnInvalidFormat(format);
                case DisplayFormat.Cs:
                    return measurementType == MeasurementType.Impedance ? ((ImpedanceResult)result).Cs : ThrowOnInvalidFormat(format);
                default:
                    return ThrowOnInvalidFormat(format);
            }
        }

        private static double? GetAdmittanceFormatOrThrow(this IResult result, DisplayFormat format, MeasurementType measurementType)
        {
            switch (format)
            {
                case DisplayFormat.Rp:
                    // Same gating as the impedance helper, applied to the parallel formats of an
                    // AdmittanceResult.
                    return measurementType == MeasurementType.Admittance ? ((AdmittanceResult) result).Rp : ThrowOnInvalidFormat(format);
                case DisplayFormat.Lp:
                    return measurementType == MeasurementType.Admittance ? ((AdmittanceResult)result).Lp : ThrowOnInvalidFormat(format);
                case DisplayFormat.Cp:
                    return measurementType == MeasurementType.Admittance ? ((AdmittanceResult)result).Cp : ThrowOnInvalidFormat(format);
                default:
                    return ThrowOnInvalidFormat(format);
            }
        }

        private static double? GetReflectionFormatOrThrow(this IResult result, DisplayFormat format, MeasurementType measurementType)
        {
            switch (format)
            {
                case DisplayFormat.VSWR:
                    // Same gating for reflection-only formats; the Smith formats read the real and
                    // imaginary parts of the Smith value.
                    return measurementType == MeasurementType.Reflection ? ((ReflectionResult) result).VSWR : ThrowOnInvalidFormat(format);
                case DisplayFormat.SmithReal:
                    return measurementType == MeasurementType.Reflection ? ((ReflectionResult)result).Smith.Real : ThrowOnInvalidFormat(format);
                case DisplayFormat.SmithImaginary:
                    return measurementType == MeasurementType.Reflection ? ((ReflectionResult)result).Smith.Imaginary : ThrowOnInvalidFormat(format);
                default:
                    return ThrowOnInvalidFormat(format);
            }
        }

        /// <summary>
        /// Declared to return double? so it can stand in switch arms and conditional expressions,
        /// but it always throws and never returns.
        /// </summary>
        private static double? ThrowOnInvalidFormat(DisplayFormat format)
        {
            throw new InvalidMeasurementModeException($"{nameof(DisplayFormat)}: {format}");
        }

        /// <summary>
        /// Tan delta is read from impedance or admittance results; any other measurement type
        /// throws.
        /// </summary>
        private static double? GetTanDelta(this IResult result, MeasurementType measurementType, DisplayFormat format)
        {
            if (measurementType == MeasurementType.Impedance) return ((ImpedanceResult)result).TanDelta;
            if (measurementType == MeasurementType.Admittance) return ((AdmittanceResult)result).TanDelta;
            return ThrowOnInvalidFormat(format);
        }

        /// <summary>
        /// Like GetTanDelta, Q is read from either result kind and any other type throws.
        /// </summary>
        private static double? GetQualityFactor(this IResult result, MeasurementType measurementType, DisplayFormat format)
        {
            if (measurementType == MeasurementType.Impedance) return ((ImpedanceResult)result).Q;
            if (measurementType == MeasurementType.Admittance) return ((AdmittanceResult)result).Q;
            return ThrowOnInvalidFormat(format);
        }

    }
}
