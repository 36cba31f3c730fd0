/*
 * Accumulates the minimum and maximum over any number of double spans passed in one after another.
 * Add sends a span through a 256-bit loop when AVX is present and the span has at least four
 * elements, otherwise through a 128-bit loop on SSE2 or ARM64 when it has at least two. Elements
 * left over go into scalar tail values. The vectors and tail values persist across calls, so spans
 * handled by different paths combine freely, and TryGetResult folds all of them into one pair at
 * the end.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace SolbeLor.Tools.Common.Helper;

/// <summary>
///     高性能 SIMD 最大最小值累积器，使用硬件指令集加速
/// </summary>
public ref partial struct MinMaxSimdAccumulator
{
    #region 状态变量

    /// <summary>
    ///     是否启用 AVX 指令集（256位向量）
    /// </summary>
    private readonly bool useAvx;

    /// <summary>
    ///     是否启用 ARM64 AdvSimd 指令集（128位向量）
    /// </summary>
    private readonly bool useArm64;

    /// <summary>
    ///     是否启用 SSE2 指令集（128位向量）
    /// </summary>
    private readonly bool useSse2;

    /// <summary>
    ///     AVX 累积的最小值向量（4个double）
    /// </summary>
    private Vector256<double> minV256;

    /// <summary>
    ///     AVX 累积的最大值向量（4个double）
    /// </summary>
    private Vector256<double> maxV256;

    /// <summary>
    ///     SSE2/ARM64 Min累积的最小值向量（2个double）
    /// </summary>
    private Vector128<double> minV128;

    /// <summary>
    ///     SSE2/ARM64 累积的最大值向量（2个double）
    /// </summary>
    private Vector128<double> maxV128;

    /// <summary>
    ///     尾部处理的标量最小值（不足向量宽度的部分）
    /// </summary>
    private double tailMin;

    /// <summary>
    ///     尾部处理的标量最大值
    /// </summary>
    private double tailMax;

    /// <summary>
    ///     是否至少处理过一个非空数据块（用于区分空数据状态）
    /// </summary>
    private bool hasData;

    #endregion


    /// <summary>
    ///     初始化 SIMD 累积器
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public MinMaxSimdAccumulator()
    {
        // 硬件检测
        useAvx = Avx.IsSupported;
        useSse2 = Sse2.IsSupported;
        useArm64 = AdvSimd.Arm64.IsSupported;

        // 初始化向量（AVX）
        minV256 = Vector256.Create(double.PositiveInfinity);
        // Infinity seeds let the first real value win any Min or Max, e.g. Min(+inf, 3.0) is 3.0.
        // Instances need this constructor: default leaves every vector at zero and the flags off,
        // and zero would then count as a seen value.
        maxV256 = Vector256.Create(double.NegativeInfinity);

        // 初始化向量（SSE2）
        minV128 = Vector128.Create(double.PositiveInfinity);
        maxV128 = Vector128.Create(double.NegativeInfinity);

        // 初始化尾部值
        tailMin = double.PositiveInfinity;
        tailMax = double.NegativeInfinity;
        // Stays false until Add gets a non-empty span; this is how TryGetResult tells an empty
        // accumulator apart from one that holds only the seed infinities.
        hasData = false;
    }

    /// <summary>
    ///     处理单个数据块，累积最小最大值到 SIMD 状态
    /// </summary>
    /// <param name="span">数据块（只读）</param>
    /// <remarks>
    ///     此方法是核心性能区域，已启用：
    ///     • SIMD 向量化处理（4/2元素并行）
    ///     • 循环展开（单次迭代处理多个向量）
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public unsafe void Add(ReadOnlySpan<double> span)
    {
        // Empty spans leave all state, including hasData, unchanged.
        var len = span.Length;
        if (len == 0)
            return;

        hasData = true;
        // The loops compare p against len minus the block width, which keeps every pointer read
        // inside the span.
        fixed (double* pStart = &MemoryMarshal.GetReference(span))
        {
            var p = 0;
            const int simdV256Width = 4; // 4元素宽度
            const int simdV128Width = 2; // 2元素宽度

            // == AVX 256 向量化处理（4路展开）==
            if (useAvx && len >= 4)
            {
                // Each wide pass reads four 4-double vectors, 16 elements. For len 21 there is one
                // pass (p becomes 16), then one single-vector pass (p becomes 20), and the scalar
                // tail takes index 20.
                const int unrollSize256 = simdV256Width;
                const int widePass256 = unrollSize256 * 4; // 16元素批

                // 4倍展开主循环（填满流水线）
                while (p <= len - widePass256)
                {
                    // 处理第1个4元素Quartet
                    var qA = Avx.LoadVector256(pStart + p);
                    // 处理第2个4元素Quartet
                    var qB = Avx.LoadVector256(pStart + p + unrollSize256);
                    // 处理第3个4元素Quartet
                    var qC = Avx.LoadVector256(pStart + p + unrollSize256 * 2);
                    // 处理第4个4元素Quartet
                    var qD = Avx.LoadVector256(pStart + p + unrollSize256 * 3);

                    // Each lane keeps its own running extreme, so after the loops minV256 and
                    // maxV256 hold four separate candidates that TryGetResult reduces to one.
                    minV256 = Avx.Min(minV256, qA);
                    maxV256 = Avx.Max(maxV256, qA);

                    minV256 = Avx.Min(minV256, qB);
                    maxV256 = Avx.Max(maxV256, qB);

                    minV256 = Avx.Min(minV256, qC);
                    maxV256 = Avx.Max(maxV256, qC);

                    minV256 = Avx.Min(minV256, qD);
                    maxV256 = Avx.Max(maxV256, qD);

                    p += widePass256;
                }

                // 处理剩余完整向量（4-15元素）
                while (p <= len - unrollSize256)
                {
                    var qA = Avx.LoadVector256(pStart + p);
                    minV256 = Avx.Min(minV256, qA);
                    maxV256 = Avx.Max(maxV256, qA);
                    p += unrollSize256;
                }
            }

            // == SSE2/ARM64 向量化处理（4路展开）==
            else if ((useSse2 || useArm64) && len >= 2)
            {
                // Used when AVX is unavailable, or when it is available but the span has only 2 or
                // 3 elements. Each wide pass takes 8 doubles: len 11 gives one pass (p=8), one
                // pair (p=10) and index 10 for the tail.
                const int unrollSize128 = simdV128Width; // 2元素宽度
                const int widePass128 = unrollSize128 * 4; // 8元素批

                // 4倍展开主循环
                while (p <= len - widePass128)
                {
                    // 第一个Duplet (2元素)
                    var tA = LoadVector128(pStart + p);
                    // 第二个Duplet
                    var tB = LoadVector128(pStart + p + unrollSize128);
                    // 第三个Duplet
                    var tC = LoadVector128(pStart + p + unrollSize128 * 2);
                    // 第四个Duplet
                    var tD = LoadVector128(pStart + p + unrollSize128 * 3);

                    minV128 = Vector128Min(minV128, tA);
                    maxV128 = Vector128Max(maxV128, tA);

                    minV128 = Vector128Min(minV128, tB);
                    maxV128 = Vector128Max(maxV128, tB);

                    minV128 = Vector128Min(minV128, tC);
                    maxV128 = Vector128Max(maxV128, tC);

                    minV128 = Vector128Min(minV128, tD);
                    maxV128 = Vector128Max(maxV128, tD);

                    p += widePass128;
                }

                // 处理剩余完整向量（2-7元素）
                while (p <= len - unrollSize128)
                {
                    var t = LoadVector128(pStart + p);
                    minV128 = Vector128Min(minV128, t);
                    maxV128 = Vector128Max(maxV128, t);
                    p += unrollSize128;
                }
            }

            // == 尾部标量处理 ==
            while (p < len)
            {
                // Handles elements that do not fill a whole vector. It also takes every element of
                // a 1-element span, and of the whole span when no vector path was entered.
                var current = pStart[p];
                if (current < tailMin)
                    tailMin = current;
                if (current > tailMax)
                    tailMax = current;
                p++;
            }
        }
    }

    /// <summary>
    ///     获取最终合并后的极值结果
    /// </summary>
    /// <param name="min">输出参数 - 最小值</param>
    /// <param name="max">输出参数 - 最大值</param>
    /// <returns>是否存在有效数据</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool TryGetResult(out double min, out double max)
    {
        // If no non-empty span was added, the result is false with NaN for both outputs.
        if (!hasData)
        {
            min = double.NaN;
            max = double.NaN;
            return false;
        }

        // 初始化为正/负无穷
        var combinedMin = double.PositiveInfinity;
        var combinedMax = double.NegativeInfinity;
        // == 向量结果水平化归约 ==
        if (useAvx)
        {
            // Both vector sets are reduced whenever their instruction sets are present, since a
            // short span may have gone through the 128-bit loop even with AVX. A set that was
            // never updated still holds its infinity seeds and leaves the result unchanged.
            combinedMin = ReduceMin256(minV256, combinedMin);
            combinedMax = ReduceMax256(maxV256, combinedMax);
        }

        if (useSse2 || useArm64)
        {
            combinedMin = ReduceMin128(minV128, combinedMin);
            combinedMax = ReduceMax128(maxV128, combinedMax);
        }

        // 合并向量归约结果与尾部标量
        min = Math.Min(combinedMin, tailMin);
        max = Math.Max(combinedMax, tailMax);

        return true;
    }


    #region SIMD 帮助方法

    /// <summary>
    ///     加载128位向量
    /// </summary>
    /// <param name="data">数据指针</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector128<double> LoadVector128(double* data)
    {
        // Where Sse2 is unsupported, such as on ARM64, the two doubles are read one by one into a
        // new vector.
        if (Sse2.IsSupported) return Sse2.LoadVector128(data);

        return Vector128.Create(*data, data[1]);
    }

    /// <summary>
    ///     向量级逐元素最小值（跨平台）
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<double> Vector128Min(Vector128<double> a, Vector128<double> b)
    {
        // x86/x64 使用传统SSE2指令
        if (Sse2.IsSupported)
            return Sse2.Min(a, b);

        // ARM64 使用AdvSimd指令
        if (AdvSimd.Arm64.IsSupported)
            return AdvSimd.Arm64.Min(a, b);

        // Per-element fallback for hardware with neither instruction set. Add does not reach it,
        // because entering the 128-bit loop already requires SSE2 or ARM64.
        return Vector128.Create(
            Math.Min(a.GetElement(0), b.GetElement(0)),
            Math.Min(a.GetElement(1), b.GetElement(1))
        );
    }

    /// <summary>
    ///     向量级逐元素最大值（跨平台）
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<double> Vector128Max(Vector128<double> a, Vector128<double> b)
    {
        if (Sse2.IsSupported)
            return Sse2.Max(a, b);
        if (AdvSimd.Arm64.IsSupported)
            return AdvSimd.Arm64.Max(a, b);

        return Vector128.Create(
            Math.Max(a.GetElement(0), b.GetElement(0)),
            Math.Max(a.GetElement(1), b.GetElement(1))
        );
    }

    /// <summary>
    ///     256-bit向量水平归约（4 doubles -> 1 min）
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe double ReduceMin256(Vector256<double> vector, double seed)
    {
        // The vector is spilled to a 4-double stack buffer and its lanes are compared pairwise.
        // The result is then combined with seed, so the running combined value carries through.
        double* buffer = stackalloc double[4];
        Avx.Store(buffer, vector);
        var vectorMin = Math.Min(Math.Min(buffer[0], buffer[1]),
            Math.Min(buffer[2], buffer[3]));
        return Math.Min(seed, vectorMin);
    }

    /// <summary>
    ///     256-bit向量水平归约（4 doubles -> 1 max）
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe double ReduceMax256(Vector256<double> vector, double seed)
    {
        // Same spill-and-compare reduction as ReduceMin256, keeping the largest lane and seed.
        double* buffer = stackalloc double[4];
        Avx.Store(buffer, vector);
        var vectorMax = Math.Max(Math.Max(buffer[0], buffer[1]),
            Math.Max(buffer[2], buffer[3]));
        return Math.Max(seed, vectorMax);
    }

    #endregion SIMD 帮助方法
}
