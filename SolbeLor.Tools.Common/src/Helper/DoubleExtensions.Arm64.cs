/*
 * Sums a span of doubles with Arm64 AdvSimd vectors. Two two-lane accumulators take four values
 * per step, and one more pair may follow. The lanes are then added together, and any odd last
 * value is added as a scalar.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;

namespace SolbeLor.Tools.Common.Helper;

public static partial class DoubleExtensions
{
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe double SumSpanArm64(ReadOnlySpan<double> span)
    {
        var length = span.Length;
        // An empty span gives 0 before anything is pinned.
        if (length == 0) return 0;

        fixed (double* pData = &span.GetPinnableReference())
        {
            var i = 0;
            var vecSum0 = Vector128<double>.Zero;
            var vecSum1 = Vector128<double>.Zero;

            // With 7 values, this loop covers 0–3, the pair loop covers 4–5 and the scalar loop
            // covers 6.
            for (; i + 3 < length; i += 4)
            {
                vecSum0 = AdvSimd.Arm64.Add(vecSum0, AdvSimd.LoadVector128(pData + i));
                vecSum1 = AdvSimd.Arm64.Add(vecSum1, AdvSimd.LoadVector128(pData + i + 2));
            }

            for (; i + 1 < length; i += 2) vecSum0 = AdvSimd.Arm64.Add(vecSum0, AdvSimd.LoadVector128(pData + i));

            // Values are added in another order than left to right, so the rounding can differ
            // from a plain loop in the last bits.
            var total = AdvSimd.Arm64.AddPairwiseScalar(AdvSimd.Arm64.Add(vecSum0, vecSum1)).ToScalar();
            for (; i < length; i++) total += pData[i];

            return total;
        }
    }
}
