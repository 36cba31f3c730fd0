/*
 * Provides extension methods on double spans: a sum and an in-place subtraction of a constant,
 * plus a scalar clamp. The sum and the subtraction each pick, at call time, among 512-, 256- and
 * 128-bit vector paths and a scalar loop. The AVX-512, AVX and SSE2 sums and the three vector
 * subtractions all follow one shape: a loop unrolled over two vectors, then at most one
 * single-vector step, then a scalar loop for the leftover elements. The static UseAvx512 flag, off
 * by default, is the only shared state and gates the 512-bit path of both operations.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace SolbeLor.Tools.Common.Helper;

public static partial class DoubleExtensions
{
    /// <summary>
    /// Process-wide switch read on every Sum and SubtractInPlace call. The 512-bit paths run only
    /// when it is true and the hardware supports them, so setting it from any thread changes the
    /// path taken by all callers.
    /// </summary>
    public static bool UseAvx512 { get; set; } = false;

    #region Sum

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static double Sum(this Span<double> span)
    {
        // The cast lets one read-only implementation serve both span types; the span's contents
        // are only read.
        return Sum((ReadOnlySpan<double>)span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static double Sum(this ReadOnlySpan<double> span)
    {
        // Checks run from widest to narrowest, so the first supported instruction set wins. Each
        // path adds in a different order, so the rounded result for the same data may differ in
        // the last bits between machines, or after UseAvx512 is toggled.
        if (UseAvx512 && Avx512F.IsSupported) return SumSpanAvx512(span);
        if (Avx.IsSupported) return SumSpanAvx(span);
        if (Sse2.IsSupported) return SumSpanSse2(span);
        if (AdvSimd.Arm64.IsSupported) return SumSpanArm64(span);
        return SumSpanScalar(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe double SumSpanAvx512(ReadOnlySpan<double> span)
    {
        var length = span.Length;
        if (length == 0) return 0;

        // Pinning keeps the data in place while raw pointers are used; the loop conditions keep
        // every load below length.
        fixed (double* pData = &span.GetPinnableReference())
        {
            var i = 0;
            var vecSum0 = Vector512<double>.Zero;
            var vecSum1 = Vector512<double>.Zero;

            // Two independent accumulators let consecutive adds proceed without waiting on each
            // other. Each pass consumes 16 doubles, e.g. length 20 runs once (0-15) and leaves i
            // at 16.
            for (; i + 15 < length; i += 16)
            {
                vecSum0 = Avx512F.Add(vecSum0, Avx512F.LoadVector512(pData + i));
                vecSum1 = Avx512F.Add(vecSum1, Avx512F.LoadVector512(pData + i + 8));
            }

            // Runs at most once, because fewer than 16 elements remain after the paired loop. With
            // length 20, 16+7<20 fails and nothing runs here.
            for (; i + 7 < length; i += 8) vecSum0 = Avx512F.Add(vecSum0, Avx512F.LoadVector512(pData + i));

            // If the paired loop never ran, vecSum1 is still zero, so adding it changes nothing.
            var merged = Avx512F.Add(vecSum0, vecSum1);
            var lower = merged.GetLower();
            var upper = merged.GetUpper();
            // 512 bits fold to 256, then to 128, and the last two lanes are added to give the full
            // total of the four lanes.
            var sum512 = Avx.Add(lower, upper);
            var sum128 = Sse2.Add(sum512.GetLower(), sum512.GetUpper());

            var total = sum128.GetElement(0) + sum128.GetElement(1);
            // Up to 7 leftover elements are added one by one after the lanes are folded, e.g.
            // indices 16-19 for length 20.
            for (; i < length; i++) total += pData[i];

            return total;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe double SumSpanAvx(ReadOnlySpan<double> span)
    {
        var length = span.Length;
        if (length == 0) return 0;

        fixed (double* pData = &span.GetPinnableReference())
        {
            var i = 0;
            var vecSum0 = Vector256<double>.Zero;
            var vecSum1 = Vector256<double>.Zero;

            // Same two-accumulator pattern at 256 bits: 8 doubles per pass, then at most one
            // 4-wide block.
            for (; i + 7 < length; i += 8)
            {
                vecSum0 = Avx.Add(vecSum0, Avx.LoadVector256(pData + i));
                vecSum1 = Avx.Add(vecSum1, Avx.LoadVector256(pData + i + 4));
            }

            for (; i + 3 < length; i += 4) vecSum0 = Avx.Add(vecSum0, Avx.LoadVector256(pData + i));

            var vecSum = Avx.Add(vecSum0, vecSum1);
            // Horizontal add works within each 128-bit half, so the two halves are folded to 128
            // bits first and the remaining two lanes are then added, covering all four lanes in
            // the value read below.
            var vecHalf = Sse2.Add(vecSum.GetLower(), vecSum.GetUpper());

            // Length 10: the paired loop covers 0-7, the 4-wide loop does not run (8+3<10 fails),
            // and indices 8 and 9 are added below.
            var total = vecHalf.GetElement(0) + vecHalf.GetElement(1);
            for (; i < length; i++) total += pData[i];

            return total;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe double SumSpanSse2(ReadOnlySpan<double> span)
    {
        var length = span.Length;
        if (length == 0) return 0;

        fixed (double* pData = &span.GetPinnableReference())
        {
            var i = 0;
            var vecSum0 = Vector128<double>.Zero;
            var vecSum1 = Vector128<double>.Zero;

            // Four doubles per pass in two 128-bit accumulators. Length 5 runs once, skips the
            // 2-wide loop (4+1<5 fails) and leaves index 4 to the scalar tail.
            for (; i + 3 < length; i += 4)
            {
                vecSum0 = Sse2.Add(vecSum0, Sse2.LoadVector128(pData + i));
                vecSum1 = Sse2.Add(vecSum1, Sse2.LoadVector128(pData + i + 2));
            }

            for (; i + 1 < length; i += 2) vecSum0 = Sse2.Add(vecSum0, Sse2.LoadVector128(pData + i));

            var merged = Sse2.Add(vecSum0, vecSum1);
            double sum2;
            // Both branches give element 0 plus element 1 of merged. SSE3's horizontal add does it
            // in one step; otherwise the shuffle with control 1 moves element 1 into the low lane,
            // so the scalar add sums the two lanes.
            if (Sse3.IsSupported)
            {
                sum2 = Sse3.HorizontalAdd(merged, merged).ToScalar();
            }
            else
            {
                var swap = Sse2.Shuffle(merged, merged, 0b01);
                var sum = Sse2.AddScalar(merged, swap);
                sum2 = sum.ToScalar();
            }

            for (; i < length; i++) sum2 += pData[i];

            return sum2;
        }
    }

    // 基线标量实现
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static double SumSpanScalar(ReadOnlySpan<double> span)
    {
        // Left-to-right sum used when no vector path applies; an empty span yields 0.
        var sum = 0.0;
        for (var i = 0; i < span.Length; i++) sum += span[i];
        return sum;
    }

    #endregion Sum

    #region RemoveValueSimd

    /// <summary>
    ///     将数组所有值减去指定值，就地修改
    /// </summary>
    /// <param name="span">要处理的数据Span</param>
    /// <param name="value">要减去的值</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static void SubtractInPlace(this Span<double> span, double value)
    {
        if (span.IsEmpty) return;

        // The 512-bit path needs both the opt-in flag and hardware acceleration; otherwise the
        // widest accelerated width is used.
        if (UseAvx512 && Vector512.IsHardwareAccelerated)
            Subtract512(span, value);
        else if (Vector256.IsHardwareAccelerated)
            Subtract256(span, value);
        else if (Vector128.IsHardwareAccelerated)
            Subtract128(span, value);
        else
            SubtractScalar(span, value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Subtract512(Span<double> span, double value)
    {
        var vValue = Vector512.Create(value);
        ref var spanRef = ref MemoryMarshal.GetReference(span);
        // The indices are unsigned native-size values to match the LoadUnsafe/StoreUnsafe offset
        // parameter. Those calls do no bounds checks, so the limits below are what keep every
        // access inside the span.
        var length = (nuint)span.Length;
        var width = (nuint)Vector512<double>.Count;
        var step = (nuint)Vector512<double>.Count * 2;

        nuint i = 0;

        // 主循环（处理双向量，2倍展开）
        var limit = length - length % step;
        // limit rounds length down to a multiple of step (16 doubles at 512 bits), so each pass
        // touches i..i+15 inside the span; length 37 stops this loop at 32.
        while (i < limit)
        {
            var v0 = Vector512.LoadUnsafe(in spanRef, i);
            var v1 = Vector512.LoadUnsafe(in spanRef, i + width);

            v0 = Vector512.Subtract(v0, vValue);
            v1 = Vector512.Subtract(v1, vValue);

            Vector512.StoreUnsafe(v0, ref spanRef, i);
            Vector512.StoreUnsafe(v1, ref spanRef, i + width);

            i += step;
        }

        // 处理单个剩余向量
        limit = length - length % width;
        // Fewer than step elements remain here, so this runs at most once. For length 37 the limit
        // is 37 - 5 = 32, so it is skipped and indices 32-36 go to the scalar loop.
        while (i < limit)
        {
            var v = Vector512.LoadUnsafe(in spanRef, i);
            v = Vector512.Subtract(v, vValue);
            Vector512.StoreUnsafe(v, ref spanRef, i);
            i += width;
        }

        // 剩余元素标量处理
        for (; i < length; i++)
        {
            // The write goes through a reference into the span, so the subtraction lands in the
            // caller's memory.
            ref var elem = ref Unsafe.Add(ref spanRef, (nint)i);
            elem -= value;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Subtract256(Span<double> span, double value)
    {
        var vValue = Vector256.Create(value);
        ref var spanRef = ref MemoryMarshal.GetReference(span);
        var length = (nuint)span.Length;
        var width = (nuint)Vector256<double>.Count;
        var step = (nuint)Vector256<double>.Count * 2;

        nuint i = 0;

        // 主循环（处理双向量，2倍展开）
        var limit = length - length % step;
        // With 4 doubles per vector, each pass takes 8. Length 11 gives limit 8, so there is one
        // pass over 0-7.
        while (i < limit)
        {
            var v0 = Vector256.LoadUnsafe(in spanRef, i);
            var v1 = Vector256.LoadUnsafe(in spanRef, i + width);

            v0 = Vector256.Subtract(v0, vValue);
            v1 = Vector256.Subtract(v1, vValue);

            Vector256.StoreUnsafe(v0, ref spanRef, i);
            Vector256.StoreUnsafe(v1, ref spanRef, i + width);

            i += step;
        }

        // 处理单个剩余向量
        limit = length - length % width;
        // For length 11 the second limit is also 8, so no single vector runs and indices 8-10 go
        // to the scalar loop.
        while (i < limit)
        {
            var v = Vector256.LoadUnsafe(in spanRef, i);
            v = Vector256.Subtract(v, vValue);
            Vector256.StoreUnsafe(v, ref spanRef, i);
            i += width;
        }

        // 剩余元素标量处理
        for (; i < length; i++)
        {
            ref var elem = ref Unsafe.Add(ref spanRef, (nint)i);
            elem -= value;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Subtract128(Span<double> span, double value)
    {
        // 创建向量（ARM NEON 同样支持128-bit操作）
        var vValue = Vector128.Create(value);
        ref var spanRef = ref MemoryMarshal.GetReference(span);
        var length = (nuint)span.Length;
        var width = (nuint)Vector128<double>.Count; // 2 doubles per vector
        var step = (nuint)Vector128<double>.Count * 2; // 4 doubles per iteration

        nuint i = 0;

        // 主处理循环（2倍展开主导）
        var limit = length - length % step;
        // Length 7: limit = 7 - 7 % 4 = 4, so one pass covers indices 0-3.
        while (i < limit)
        {
            // 加载两个128位向量（分别对应两个并行管道）
            var v0 = Vector128.LoadUnsafe(in spanRef, i);
            var v1 = Vector128.LoadUnsafe(in spanRef, i + width);

            // 执行向量化减法（指令级并行）
            v0 = Vector128.Subtract(v0, vValue);
            v1 = Vector128.Subtract(v1, vValue);

            // 写回处理结果
            Vector128.StoreUnsafe(v0, ref spanRef, i);
            Vector128.StoreUnsafe(v1, ref spanRef, i + width);

            i += step;
        }

        // 处理剩余单个向量（不足2倍步长时）
        limit = length - length % width;
        // Length 7: limit = 7 - 7 % 2 = 6, so one vector covers indices 4-5 and index 6 is left
        // for the scalar loop.
        while (i < limit)
        {
            var v = Vector128.LoadUnsafe(in spanRef, i);
            v = Vector128.Subtract(v, vValue);
            Vector128.StoreUnsafe(v, ref spanRef, i);
            i += width;
        }

        // 标量处理剩余元素（长度不足128位倍数）
        for (; i < length; i++)
        {
            ref var elem = ref Unsafe.Add(ref spanRef, (nint)i);
            elem -= value;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void SubtractScalar(Span<double> span, double value)
    {
        // Reached only when no 128-bit acceleration is reported; every element is handled one at a
        // time.
        ref var spanRef = ref MemoryMarshal.GetReference(span);
        var width = (nuint)span.Length;

        // 逐元素减法（编译器会自行进行循环优化）
        for (nuint i = 0; i < width; i++)
        {
            ref var elem = ref Unsafe.Add(ref spanRef, (nint)i);
            elem -= value;
        }
    }

    #endregion RemoveValueSimd

    #region ClampSimd

    /// <summary>
    ///     将值限制在最小值和最大值之间。
    ///     如果值小于最小值，则返回最小值；如果值大于最大值，则返回最大值；否则返回原值。
    /// </summary>
    /// <param name="value">要限制的值</param>
    /// <param name="min">最小边界值</param>
    /// <param name="max">最大边界值</param>
    /// <returns>限制在指定范围内的值</returns>
    public static double Clamp(this double value, double min, double max)
    {
        // Math.Clamp throws ArgumentException when min exceeds max; e.g. 5.0.Clamp(0, 3) returns
        // 3.
        return Math.Clamp(value, min, max);
    }

    #endregion ClampSimd
}
