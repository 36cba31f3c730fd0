/*
 * Tracks the running minimum and maximum of both channels over every Sample passed to Add, across
 * any number of calls. TryGetResult folds these into four numbers. Add takes four samples at a
 * time with AVX, then pairs with SSE2 or ARM64 SIMD, then single samples in scalar code; each
 * stage keeps its own accumulators. TryGetResult reduces every stage and combines them, and stages
 * that never ran still hold their ±infinity start values, so they change nothing. The struct must
 * be made with new(). Add and TryGetResult must act on the same variable, since a copy carries its
 * own accumulators.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SolbeLor.BaseEngine.Engine;

namespace SolbeLor.BaseEngine.Helper;

public partial struct SampleMinMaxSimdAccumulator : IDisposable
{
    /// <summary>
    /// Hardware support is read once here. Add and TryGetResult branch on these same flags, so a
    /// stage's accumulators are reduced only when that stage could have filled them.
    /// </summary>
    private readonly bool useAvx;
    private readonly bool useSse2;
    private readonly bool useArm64;

    /// <summary>
    /// Lane k of each 256-bit accumulator only sees samples whose index modulo 4 is k, so all four
    /// lanes must be reduced together at the end.
    /// </summary>
    private System.Runtime.Intrinsics.Vector256<double> minCh1V256;
    private System.Runtime.Intrinsics.Vector256<double> maxCh1V256;
    private System.Runtime.Intrinsics.Vector256<double> minCh2V256;
    private System.Runtime.Intrinsics.Vector256<double> maxCh2V256;

    /// <summary>
    /// Two lanes, one for each sample position within a pair.
    /// </summary>
    private System.Runtime.Intrinsics.Vector128<double> minCh1V128;
    private System.Runtime.Intrinsics.Vector128<double> maxCh1V128;
    private System.Runtime.Intrinsics.Vector128<double> minCh2V128;
    private System.Runtime.Intrinsics.Vector128<double> maxCh2V128;

    /// <summary>
    /// Hold samples left over after the vector loops, or every sample when no SIMD flag is set.
    /// </summary>
    private double tailMinCh1;
    private double tailMaxCh1;
    private double tailMinCh2;
    private double tailMaxCh2;

    /// <summary>
    /// Set by the first non-empty Add; until then TryGetResult reports no result.
    /// </summary>
    private bool hasData;
    /// <summary>
    /// Counts samples, not channel values, so adding 7 samples adds 7.
    /// </summary>
    private int processedValues;

    public int ProcessedValues => processedValues;

    /// <summary>
    /// Starting each minimum at +∞ and each maximum at −∞ lets the first real value win every
    /// comparison. default(SampleMinMaxSimdAccumulator) skips this constructor, leaving every flag
    /// false and the tail accumulators at 0, so its results would include 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SampleMinMaxSimdAccumulator()
    {
        processedValues = 0;
        useAvx = System.Runtime.Intrinsics.X86.Avx.IsSupported;
        useSse2 = System.Runtime.Intrinsics.X86.Sse2.IsSupported;
        useArm64 = System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.IsSupported;

        minCh1V256 = System.Runtime.Intrinsics.Vector256.Create(double.PositiveInfinity);
        maxCh1V256 = System.Runtime.Intrinsics.Vector256.Create(double.NegativeInfinity);
        minCh2V256 = System.Runtime.Intrinsics.Vector256.Create(double.PositiveInfinity);
        maxCh2V256 = System.Runtime.Intrinsics.Vector256.Create(double.NegativeInfinity);

        minCh1V128 = System.Runtime.Intrinsics.Vector128.Create(double.PositiveInfinity);
        maxCh1V128 = System.Runtime.Intrinsics.Vector128.Create(double.NegativeInfinity);
        minCh2V128 = System.Runtime.Intrinsics.Vector128.Create(double.PositiveInfinity);
        maxCh2V128 = System.Runtime.Intrinsics.Vector128.Create(double.NegativeInfinity);

        tailMinCh1 = double.PositiveInfinity;
        tailMaxCh1 = double.NegativeInfinity;
        tailMinCh2 = double.PositiveInfinity;
        tailMaxCh2 = double.NegativeInfinity;
        hasData = false;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public unsafe void Add(ReadOnlySpan<Sample> span)
    {
        int length = span.Length;
        // An empty span changes nothing, not even hasData.
        if (length == 0)
        {
            return;
        }

        // Pinning lets the loops read Samples as raw doubles. The casts treat each Sample as
        // Channel1 followed by Channel2, two doubles in all.
        fixed (Sample* pinned = &MemoryMarshal.GetReference(span))
        {
            // i is shared by all three loops, so each picks up where the previous one stopped.
            // With AVX and SSE2 and 7 samples, AVX takes 0–3, SSE2 takes 4–5 and the scalar loop
            // takes 6.
            int i = 0;

            if (useAvx)
            {
                for (; i <= length - 4; i += 4)
                {
                    // chunk01 holds samples i and i+1 as [c1, c2, c1, c2]; chunk23 holds the next
                    // two.
                    var chunk01 = System.Runtime.Intrinsics.X86.Avx.LoadVector256((double*)(pinned + i));
                    var chunk23 = System.Runtime.Intrinsics.X86.Avx.LoadVector256((double*)(pinned + i + 2));

                    // Splitting into 128-bit halves gives one sample per half, each [c1, c2].
                    var low01 = System.Runtime.Intrinsics.X86.Avx.ExtractVector128(chunk01, 0);
                    var high01 = System.Runtime.Intrinsics.X86.Avx.ExtractVector128(chunk01, 1);
                    var low23 = System.Runtime.Intrinsics.X86.Avx.ExtractVector128(chunk23, 0);
                    var high23 = System.Runtime.Intrinsics.X86.Avx.ExtractVector128(chunk23, 1);

                    // UnpackLow takes the first lane of both samples, giving their Channel1
                    // values; UnpackHigh gives their Channel2 values.
                    var chSet01Lane = UnpackLow(low01, high01);
                    var chSet01Kat = UnpackHigh(low01, high01);
                    var chSet23Lane = UnpackLow(low23, high23);
                    var chSet23Kat = UnpackHigh(low23, high23);

                    // Rejoining the halves gives ch1 as the Channel1 values of samples i to i+3 in
                    // order, and ch2 the same for Channel2.
                    var ch1 = System.Runtime.Intrinsics.X86.Avx.InsertVector128(System.Runtime.Intrinsics.Vector256<double>.Zero, chSet01Lane, 0);
                    ch1 = System.Runtime.Intrinsics.X86.Avx.InsertVector128(ch1, chSet23Lane, 1);

                    var ch2 = System.Runtime.Intrinsics.X86.Avx.InsertVector128(System.Runtime.Intrinsics.Vector256<double>.Zero, chSet01Kat, 0);
                    ch2 = System.Runtime.Intrinsics.X86.Avx.InsertVector128(ch2, chSet23Kat, 1);

                    minCh1V256 = System.Runtime.Intrinsics.X86.Avx.Min(minCh1V256, ch1);
                    maxCh1V256 = System.Runtime.Intrinsics.X86.Avx.Max(maxCh1V256, ch1);
                    minCh2V256 = System.Runtime.Intrinsics.X86.Avx.Min(minCh2V256, ch2);
                    maxCh2V256 = System.Runtime.Intrinsics.X86.Avx.Max(maxCh2V256, ch2);
                }
            }

            // After the AVX loop fewer than four samples remain, so this loop then runs at most
            // once; without AVX it takes every pair.
            if (useSse2 || useArm64)
            {
                for (; i <= length - 2; i += 2)
                {
                    // set0 and set1 are samples i and i+1, each [Channel1, Channel2]; unpacking
                    // transposes them into per-channel pairs.
                    var set0 = LoadVector128((double*)(pinned + i));
                    var set1 = LoadVector128((double*)(pinned + i + 1));

                    var ch1 = UnpackLow(set0, set1);
                    var ch2 = UnpackHigh(set0, set1);

                    minCh1V128 = Vector128Min(minCh1V128, ch1);
                    maxCh1V128 = Vector128Max(maxCh1V128, ch1);
                    minCh2V128 = Vector128Min(minCh2V128, ch2);
                    maxCh2V128 = Vector128Max(maxCh2V128, ch2);
                }
            }

            // Scalar remainder: at most one sample after the pair loop has run, or all of them
            // when no SIMD flag is set.
            for (; i < length; i++)
            {
                ref readonly var sample = ref pinned[i];
                var ch1 = sample.Channel1;
                var ch2 = sample.Channel2;

                if (ch1 < tailMinCh1) tailMinCh1 = ch1;
                if (ch1 > tailMaxCh1) tailMaxCh1 = ch1;
                if (ch2 < tailMinCh2) tailMinCh2 = ch2;
                if (ch2 > tailMaxCh2) tailMaxCh2 = ch2;
            }
        }

        hasData = true;
        processedValues += length;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool TryGetResult(out double ch1Min, out double ch1Max, out double ch2Min, out double ch2Max)
    {
        // With no samples there is no meaningful extreme, so every output is NaN rather than
        // ±infinity.
        if (!hasData)
        {
            ch1Min = ch1Max = ch2Min = ch2Max = double.NaN;
            return false;
        }

        // Each reduction takes the running value as its seed, folding the AVX, 128-bit and scalar
        // results into one. State is left untouched, so later Adds extend the same range.
        var minCh1 = double.PositiveInfinity;
        var maxCh1 = double.NegativeInfinity;
        var minCh2 = double.PositiveInfinity;
        var maxCh2 = double.NegativeInfinity;

        if (useAvx)
        {
            minCh1 = ReduceMin256(minCh1V256, minCh1);
            maxCh1 = ReduceMax256(maxCh1V256, maxCh1);
            minCh2 = ReduceMin256(minCh2V256, minCh2);
            maxCh2 = ReduceMax256(maxCh2V256, maxCh2);
        }

        if (useSse2 || useArm64)
        {
            minCh1 = ReduceMin128(minCh1V128, minCh1);
            maxCh1 = ReduceMax128(maxCh1V128, maxCh1);
            minCh2 = ReduceMin128(minCh2V128, minCh2);
            maxCh2 = ReduceMax128(maxCh2V128, maxCh2);
        }

        // A tail never touched is still ±infinity, so Math.Min and Math.Max keep the vector result
        // unchanged.
        ch1Min = Math.Min(minCh1, tailMinCh1);
        ch1Max = Math.Max(maxCh1, tailMaxCh1);
        ch2Min = Math.Min(minCh2, tailMinCh2);
        ch2Max = Math.Max(maxCh2, tailMaxCh2);
        return true;
    }

    /// <summary>
    /// Holds no resources; the struct can still appear in a using statement.
    /// </summary>
    public void Dispose()
    {
        // Nothing to dispose
    }

    /// <summary>
    /// Without SSE2, as on ARM64, builds the vector from two consecutive doubles instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe System.Runtime.Intrinsics.Vector128<double> LoadVector128(double* data)
    {
        if (System.Runtime.Intrinsics.X86.Sse2.IsSupported)
        {
            return System.Runtime.Intrinsics.X86.Sse2.LoadVector128(data);
        }

        return System.Runtime.Intrinsics.Vector128.Create(*data, data[1]);
    }

    /// <summary>
    /// Returns [a0, b0]; ZipLow and the scalar fallback give the same layout as the SSE2 unpack.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<double> UnpackLow(System.Runtime.Intrinsics.Vector128<double> a, System.Runtime.Intrinsics.Vector128<double> b)
    {
        if (System.Runtime.Intrinsics.X86.Sse2.IsSupported)
        {
            return System.Runtime.Intrinsics.X86.Sse2.UnpackLow(a, b);
        }

        if (System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.IsSupported)
        {
            return System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.ZipLow(a, b);
        }

        return System.Runtime.Intrinsics.Vector128.Create(
            System.Runtime.Intrinsics.Vector128.GetElement(a, 0),
            System.Runtime.Intrinsics.Vector128.GetElement(b, 0));
    }

    /// <summary>
    /// Returns [a1, b1], the counterpart of UnpackLow.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<double> UnpackHigh(System.Runtime.Intrinsics.Vector128<double> a, System.Runtime.Intrinsics.Vector128<double> b)
    {
        if (System.Runtime.Intrinsics.X86.Sse2.IsSupported)
        {
            return System.Runtime.Intrinsics.X86.Sse2.UnpackHigh(a, b);
        }

        if (System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.IsSupported)
        {
            return System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.ZipHigh(a, b);
        }

        return System.Runtime.Intrinsics.Vector128.Create(
            System.Runtime.Intrinsics.Vector128.GetElement(a, 1),
            System.Runtime.Intrinsics.Vector128.GetElement(b, 1));
    }

    /// <summary>
    /// Lane-wise minimum, with a scalar fallback when neither SSE2 nor ARM64 SIMD is available.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<double> Vector128Min(System.Runtime.Intrinsics.Vector128<double> a, System.Runtime.Intrinsics.Vector128<double> b)
    {
        if (System.Runtime.Intrinsics.X86.Sse2.IsSupported)
        {
            return System.Runtime.Intrinsics.X86.Sse2.Min(a, b);
        }

        if (System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.IsSupported)
        {
            return System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.Min(a, b);
        }

        return System.Runtime.Intrinsics.Vector128.Create(
            Math.Min(System.Runtime.Intrinsics.Vector128.GetElement(a, 0), System.Runtime.Intrinsics.Vector128.GetElement(b, 0)),
            Math.Min(System.Runtime.Intrinsics.Vector128.GetElement(a, 1), System.Runtime.Intrinsics.Vector128.GetElement(b, 1)));
    }

    /// <summary>
    /// Lane-wise maximum, mirroring Vector128Min.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<double> Vector128Max(System.Runtime.Intrinsics.Vector128<double> a, System.Runtime.Intrinsics.Vector128<double> b)
    {
        if (System.Runtime.Intrinsics.X86.Sse2.IsSupported)
        {
            return System.Runtime.Intrinsics.X86.Sse2.Max(a, b);
        }

        if (System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.IsSupported)
        {
            return System.Runtime.Intrinsics.Arm.AdvSimd.Arm64.Max(a, b);
        }

        return System.Runtime.Intrinsics.Vector128.Create(
            Math.Max(System.Runtime.Intrinsics.Vector128.GetElement(a, 0), System.Runtime.Intrinsics.Vector128.GetElement(b, 0)),
            Math.Max(System.Runtime.Intrinsics.Vector128.GetElement(a, 1), System.Runtime.Intrinsics.Vector128.GetElement(b, 1)));
    }

    /// <summary>
    /// Spills the four lanes to the stack and returns their minimum together with the seed. It is
    /// called only when AVX is supported, since Avx.Store needs it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe double ReduceMin256(System.Runtime.Intrinsics.Vector256<double> vector, double seed)
    {
        var temp = stackalloc double[4];
        System.Runtime.Intrinsics.X86.Avx.Store(temp, vector);
        var min = Math.Min(Math.Min(temp[0], temp[1]), Math.Min(temp[2], temp[3]));
        return Math.Min(seed, min);
    }

    /// <summary>
    /// Same as ReduceMin256, for the maximum.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe double ReduceMax256(System.Runtime.Intrinsics.Vector256<double> vector, double seed)
    {
        var temp = stackalloc double[4];
        System.Runtime.Intrinsics.X86.Avx.Store(temp, vector);
        var max = Math.Max(Math.Max(temp[0], temp[1]), Math.Max(temp[2], temp[3]));
        return Math.Max(seed, max);
    }
}
