/*
 * Two-channel sample value with per-channel arithmetic. Its sequential layout of two doubles lets
 * a span of doubles be reinterpreted as samples, with each consecutive pair becoming Channel1 and
 * Channel2. A separate exception type carries a message for sample listener failures.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolbeLor.BaseEngine.Engine;

/// <summary>
/// Field order matters: MemoryMarshal.Cast in the data collector maps the first double of each pair
/// to Channel1, so reordering or adding fields changes how raw values are read.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Sample : IDisposable,
                       IAdditionOperators<Sample, Sample, Sample>,
                       ISubtractionOperators<Sample, Sample, Sample>,
                       IMultiplyOperators<Sample, Sample, Sample>,
                       IMultiplyOperators<Sample, Double, Sample>,
                       IDivisionOperators<Sample, Sample, Sample>,
                       IDivisionOperators<Sample, Double, Sample>
{
    public double Channel1;
    public double Channel2;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Sample operator +(Sample left, Sample right)
    {
        return new()
        {
            Channel1 = left.Channel1 + right.Channel1,
            Channel2 = left.Channel2 + right.Channel2,
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Sample operator -(Sample left, Sample right)
    {
        return new()
        {
            Channel1 = left.Channel1 - right.Channel1,
            Channel2 = left.Channel2 - right.Channel2,
        };
    }

    /// <summary>
    /// Multiplication and division work per channel, not as complex numbers: (1, 2) * (3, 4) gives
    /// (3, 8).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Sample operator *(Sample left, Sample right)
    {
        return new()
        {
            Channel1 = left.Channel1 * right.Channel1,
            Channel2 = left.Channel2 * right.Channel2,
        };
    }

    /// <summary>
    /// Division follows IEEE double rules, so a channel with a zero divisor gives infinity or NaN
    /// instead of throwing.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Sample operator /(Sample left, Sample right)
    {
        return new()
        {
            Channel1 = left.Channel1 / right.Channel1,
            Channel2 = left.Channel2 / right.Channel2,
        };
    }

    /// <summary>
    /// Scales both channels by the same factor: (1, 2) * 0.5 gives (0.5, 1).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Sample operator *(Sample left, Double right)
    {
        return new()
        {
            Channel1 = left.Channel1 * right,
            Channel2 = left.Channel2 * right,
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Sample operator /(Sample left, Double right)
    {
        return new()
        {
            Channel1 = left.Channel1 / right,
            Channel2 = left.Channel2 / right,
        };
    }

    /// <summary>
    /// Does nothing; the struct holds only two doubles.
    /// </summary>
    public void Dispose()
    {
    }
}

[Serializable]
[ExcludeFromCodeCoverage]
public class SampleListenerException : Exception
{
    public SampleListenerException(string message) : base(message) { }
}
