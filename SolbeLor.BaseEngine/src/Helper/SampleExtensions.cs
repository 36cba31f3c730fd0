/*
 * Adds up and subtracts per-channel offsets from buffers of two-channel Sample values, using the
 * widest SIMD instructions the machine offers. Each public method returns or stops early on an
 * empty span, then picks a kernel in a fixed order: AVX-512 only when DoubleExtensions.UseAvx512
 * is set, then 256-bit, then 128-bit, and finally a plain loop. The kernels treat the Samples as
 * one flat run of doubles, with Channel1 at even indices and Channel2 at odd indices. Every vector
 * load or store therefore starts on an even index so that its lanes stay matched to the channels.
 * No state is kept between calls.
 */
using System;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.Tools.Common.Helper;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace SolbeLor.BaseEngine.Helper;

public static class SampleExtensions
{
    /// <summary>
    /// Forwards to the read-only overload; the cast costs nothing and lets both span kinds share
    /// one dispatch.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static Sample SumChannels(this Span<Sample> span) => SumChannels((ReadOnlySpan<Sample>)span);

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static Sample SumChannels(this ReadOnlySpan<Sample> span)
    {
        // An empty span yields default, meaning zero for both channels, before any memory is
        // pinned.
        if (span.IsEmpty)
        {
            return default;
        }

        // The kernels add values in different orders, so the totals can differ in the last bits
        // depending on which path the machine takes.
        if (DoubleExtensions.UseAvx512 && Avx512F.IsSupported)
        {
            return SumAvx512(span);
        }

        if (Avx.IsSupported)
        {
            return SumAvx(span);
        }

        if (Sse2.IsSupported)
        {
            return SumSse2(span);
        }

        // Reached only when none of the x86 sets above is reported as supported.
        if (AdvSimd.Arm64.IsSupported)
        {
            return SumArm64(span);
        }

        return SumScalar(span);
    }

    /// <summary>
    /// Pins the span and sums it as doubles in 512-bit lanes, where lanes 0, 2, 4 and 6 collect
    /// Channel1 and lanes 1, 3, 5 and 7 collect Channel2. The two accumulators split the additions
    /// into two independent chains.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe Sample SumAvx512(ReadOnlySpan<Sample> span)
    {
        fixed (Sample* p = &MemoryMarshal.GetReference(span))
        {
            var asDouble = (double*)p;
            var length = span.Length * 2; // two doubles per sample

            // funnel using multiple accumulators
            var acc1 = Vector512<double>.Zero;
            var acc2 = Vector512<double>.Zero;

            // Worked example: 13 samples give length 26, so the 16-wide loop runs once (i becomes
            // 16), the 8-wide loop once (i becomes 24), and the pair loop once (i becomes 26).
            var i = 0;

            // Hauptloop, 16 doubles per iteration
            for (; i + 15 < length; i += 16)
            {
                acc1 = Avx512F.Add(acc1, Avx512F.LoadVector512(asDouble + i));
                acc2 = Avx512F.Add(acc2, Avx512F.LoadVector512(asDouble + i + 8));
            }

            // 8 × remainder
            for (; i + 7 < length; i += 8)
            {
                // Runs at most once, because fewer than 16 doubles remain after the main loop.
                acc1 = Avx512F.Add(acc1, Avx512F.LoadVector512(asDouble + i));
            }

            // Zusammenführen
            var sum512 = Avx512F.Add(acc1, acc2);

            // 512 → 256 → 128
            var sum256 = Avx.Add(sum512.GetLower(), sum512.GetUpper());
            // Each fold adds halves that are 4 and then 2 lanes apart, both even distances, so
            // even lanes still hold Channel1 and odd lanes Channel2. sum128 therefore ends as
            // (Channel1 total, Channel2 total).
            var sum128 = Sse2.Add(sum256.GetLower(), sum256.GetUpper());

            // Restverarbeitung <8
            for (; i + 1 < length; i += 2)
            {
                // Each 128-bit load is exactly one Sample and starts at an even index.
                sum128 = Sse2.Add(sum128, Sse2.LoadVector128(asDouble + i));
            }

            // Scalar-Rest
            double extra = 0;
            // A lone remaining double would sit at an even index, so it is credited to Channel1.
            if (i < length)
            {
                extra += asDouble[i];
            }

            Span<double> buf = stackalloc double[2];
            // Spills the vector to a two-element stack buffer so its lanes can be read as plain
            // doubles, with lane 0 for Channel1 and lane 1 for Channel2.
            Unsafe.WriteUnaligned(ref Unsafe.As<double, byte>(ref MemoryMarshal.GetReference(buf)), sum128);

            return new Sample
            {
                Channel1 = buf[0] + extra,
                Channel2 = buf[1]
            };
        }
    }

    /// <summary>
    /// Same scheme with a single 256-bit accumulator, where lanes 0 and 2 collect Channel1 and
    /// lanes 1 and 3 collect Channel2. The fold to 128 bits adds lanes two positions apart, which
    /// keeps the channels separate.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe Sample SumAvx(ReadOnlySpan<Sample> span)
    {
        fixed (Sample* p = &MemoryMarshal.GetReference(span))
        {
            var asDouble = (double*)p;
            var length = span.Length * 2;

            var acc = Vector256<double>.Zero;
            var i = 0;

            // consume 4 doubles/iteration
            for (; i + 3 < length; i += 4)
            {
                acc = Avx.Add(acc, Avx.LoadVector256(asDouble + i));
            }

            // reduce 256 → 128
            var sum128 = Sse2.Add(acc.GetLower(), acc.GetUpper());

            // process 2 if present
            for (; i + 1 < length; i += 2)
            {
                // After the 4-wide loop, at most one Sample (two doubles) is left.
                sum128 = Sse2.Add(sum128, Sse2.LoadVector128(asDouble + i));
            }

            // final scalar
            double extra = 0;
            if (i < length)
            {
                extra += asDouble[i];
            }

            Span<double> buf = stackalloc double[2];
            Unsafe.WriteUnaligned(ref Unsafe.As<double, byte>(ref MemoryMarshal.GetReference(buf)), sum128);

            return new Sample
            {
                Channel1 = buf[0] + extra,
                Channel2 = buf[1]
            };
        }
    }

    /// <summary>
    /// Each iteration adds one whole Sample to acc, so lane 0 accumulates Channel1, lane 1
    /// accumulates Channel2, and no fold is needed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe Sample SumSse2(ReadOnlySpan<Sample> span)
    {
        fixed (Sample* p = &MemoryMarshal.GetReference(span))
        {
            var asDouble = (double*)p;
            var length = span.Length * 2;

            var acc = Vector128<double>.Zero;
            var i = 0;

            // 2 doubles pro Iteration
            for (; i + 1 < length; i += 2)
            {
                acc = Sse2.Add(acc, Sse2.LoadVector128(asDouble + i));
            }

            // Rest
            double extra = 0;
            if (i < length)
            {
                extra += asDouble[i];
            }

            Span<double> buf = stackalloc double[2];
            Unsafe.WriteUnaligned(ref Unsafe.As<double, byte>(ref MemoryMarshal.GetReference(buf)), acc);

            return new Sample
            {
                Channel1 = buf[0] + extra,
                Channel2 = buf[1]
            };
        }
    }

    /// <summary>
    /// Arm64 counterpart of the SSE2 kernel; Unsafe.ReadUnaligned makes the loads assume no
    /// particular alignment of the Sample array.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe Sample SumArm64(ReadOnlySpan<Sample> span)
    {
        fixed (Sample* p = &MemoryMarshal.GetReference(span))
        {
            var asDouble = (double*)p;
            var length = span.Length * 2;

            // unaligned load → Vector128<double>
            var acc = Vector128<double>.Zero;
            var i = 0;

            for (; i + 1 < length; i += 2)
            {
                acc = AdvSimd.Arm64.Add(acc, Unsafe.ReadUnaligned<Vector128<double>>(asDouble + i));
            }

            double extra = 0;
            if (i < length)
            {
                extra += asDouble[i];
            }

            Span<double> buf = stackalloc double[2];
            Unsafe.WriteUnaligned(ref Unsafe.As<double, byte>(ref MemoryMarshal.GetReference(buf)), acc);

            return new Sample
            {
                Channel1 = buf[0] + extra,
                Channel2 = buf[1]
            };
        }
    }

    /// <summary>
    /// Portable path that reads the two fields directly and adds strictly left to right, without
    /// viewing the memory as doubles.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static Sample SumScalar(ReadOnlySpan<Sample> span)
    {
        double c1 = 0;
        double c2 = 0;

        for (var i = 0; i < span.Length; i++)
        {
            c1 += span[i].Channel1;
            c2 += span[i].Channel2;
        }

        return new Sample { Channel1 = c1, Channel2 = c2 };
    }

    // ======================
    //   SUBTRACT
    // ======================

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static void SubtractInPlace(this Span<Sample> span, Sample value)
    {
        // An empty span needs no change, so no vectors are built.
        if (span.IsEmpty)
        {
            return;
        }

        // cast to double Span<double>
        var asDoubles = MemoryMarshal.Cast<Sample, double>(span);

        var ch1 = value.Channel1;
        var ch2 = value.Channel2;

        // This choice uses the portable Vector*.IsHardwareAccelerated checks rather than the x86
        // and Arm sets tested in SumChannels, so one kernel serves both architectures.
        if (DoubleExtensions.UseAvx512 && Vector512.IsHardwareAccelerated)
        {
            Subtract512(asDoubles, ch1, ch2);
        }
        else if (Vector256.IsHardwareAccelerated)
        {
            Subtract256(asDoubles, ch1, ch2);
        }
        else if (Vector128.IsHardwareAccelerated)
        {
            Subtract128(asDoubles, ch1, ch2);
        }
        else
        {
            // reference scalar version for platforms without SIMD
            for (var i = 0; i < span.Length; i++)
            {
                span[i].Channel1 -= ch1;
                span[i].Channel2 -= ch2;
            }
        }
    }

    /// <summary>
    /// The constant vector repeats (ch1, ch2), which lines up with memory only because every vector
    /// load starts at a multiple of 8, an even index.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Subtract512(Span<double> span, double ch1, double ch2)
    {
        var v = Vector512.Create(ch1, ch2, ch1, ch2, ch1, ch2, ch1, ch2);
        ref var start = ref MemoryMarshal.GetReference(span);

        var length = (uint)span.Length;
        var stride = (uint)Vector512<double>.Count; // 8
        var stride2 = stride * 2;

        var i = 0U;

        // process groups of 16 doubles (double register blocking)
        var blocked = length - length % stride2;
        // For 13 samples (26 doubles), blocked is 16, so this loop runs once. The next loop lowers
        // blocked to 24 and covers indices 16 to 23, and the tail handles 24 (ch1) and 25 (ch2).
        for (; i < blocked; i += stride2)
        {
            var v1 = Vector512.LoadUnsafe(ref start, i);
            var v2 = Vector512.LoadUnsafe(ref start, i + stride);

            v1 = Vector512.Subtract(v1, v);
            v2 = Vector512.Subtract(v2, v);

            Vector512.StoreUnsafe(v1, ref start, i);
            Vector512.StoreUnsafe(v2, ref start, i + stride);
        }

        // one last block of 8 doubles
        blocked = length - length % stride;
        // Runs at most once, because fewer than 16 doubles remain here.
        for (; i < blocked; i += stride)
        {
            var v1 = Vector512.LoadUnsafe(ref start, i);
            v1 = Vector512.Subtract(v1, v);
            Vector512.StoreUnsafe(v1, ref start, i);
        }

        // Restwerte (0-7 doubles)
        for (; i < length; i++)
        {
            // alternierend ch1/ch2
            Unsafe.Add(ref start, (nint)i) -= ((nint)i & 1) == 0 ? ch1 : ch2;
        }
    }

    /// <summary>
    /// Same layout as the 512-bit version with 4-double vectors, processed in pairs covering 8
    /// doubles and then single 4-double vectors.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Subtract256(Span<double> span, double ch1, double ch2)
    {
        var v = Vector256.Create(ch1, ch2, ch1, ch2);
        ref var start = ref MemoryMarshal.GetReference(span);

        var length = (uint)span.Length;
        var stride = (uint)Vector256<double>.Count; // 4
        var stride2 = stride * 2;

        var i = 0U;

        var blocked = length - length % stride2;
        for (; i < blocked; i += stride2)
        {
            var v1 = Vector256.LoadUnsafe(ref start, i);
            var v2 = Vector256.LoadUnsafe(ref start, i + stride);

            v1 = Vector256.Subtract(v1, v);
            v2 = Vector256.Subtract(v2, v);

            Vector256.StoreUnsafe(v1, ref start, i);
            Vector256.StoreUnsafe(v2, ref start, i + stride);
        }

        blocked = length - length % stride;
        for (; i < blocked; i += stride)
        {
            var v1 = Vector256.LoadUnsafe(ref start, i);
            v1 = Vector256.Subtract(v1, v);
            Vector256.StoreUnsafe(v1, ref start, i);
        }

        // The parity of the absolute index picks the channel. For 26 doubles, the paired loop
        // stops at 24 and the single loop adds nothing, so i=24 subtracts ch1 and i=25 subtracts
        // ch2.
        for (; i < length; i++)
        {
            Unsafe.Add(ref start, (nint)i) -= ((nint)i & 1) == 0 ? ch1 : ch2;
        }
    }

    /// <summary>
    /// Here each Vector128 covers exactly one Sample, and the main loop handles two Samples per
    /// iteration.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Subtract128(Span<double> span, double ch1, double ch2)
    {
        var v = Vector128.Create(ch1, ch2);
        ref var start = ref MemoryMarshal.GetReference(span);

        var length = (uint)span.Length;
        var stride = (uint)Vector128<double>.Count; // 2
        var stride2 = stride * 2;

        var i = 0U;

        var blocked = length - length % stride2;
        for (; i < blocked; i += stride2)
        {
            var v1 = Vector128.LoadUnsafe(ref start, i);
            var v2 = Vector128.LoadUnsafe(ref start, i + stride);

            v1 = Vector128.Subtract(v1, v);
            v2 = Vector128.Subtract(v2, v);

            Vector128.StoreUnsafe(v1, ref start, i);
            Vector128.StoreUnsafe(v2, ref start, i + stride);
        }

        blocked = length - length % stride;
        for (; i < blocked; i += stride)
        {
            var v1 = Vector128.LoadUnsafe(ref start, i);
            v1 = Vector128.Subtract(v1, v);
            Vector128.StoreUnsafe(v1, ref start, i);
        }

        for (; i < length; i++)
        {
            Unsafe.Add(ref start, (nint)i) -= ((nint)i & 1) == 0 ? ch1 : ch2;
        }
    }
}
