using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace SolbeLor.Tools.Common.Helper;

public ref partial struct MinMaxSimdAccumulator
{
    /// <summary>
    ///     128-bit vector reduced horizontally (2 doubles -> 1 min)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static double ReduceMin128(Vector128<double> vector, double seed)
    {
        return Math.Min(seed, Math.Min(vector.GetElement(0), vector.GetElement(1)));
    }

    /// <summary>
    ///     128-bit vector reduced horizontally (2 doubles -> 1 max)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static double ReduceMax128(Vector128<double> vector, double seed)
    {
        return Math.Max(seed, Math.Max(vector.GetElement(0), vector.GetElement(1)));
    }
}
