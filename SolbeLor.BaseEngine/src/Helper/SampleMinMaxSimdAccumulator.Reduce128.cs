using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.BaseEngine.Helper;

public partial struct SampleMinMaxSimdAccumulator
{
    /// <summary>
    ///     128-bit vector reduced horizontally (2 doubles -> 1 min), as for single values
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double ReduceMin128(Vector128<double> vector, double seed) => MinMaxSimdAccumulator.ReduceMin128(vector, seed);

    /// <summary>
    ///     128-bit vector reduced horizontally (2 doubles -> 1 max), as for single values
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double ReduceMax128(Vector128<double> vector, double seed) => MinMaxSimdAccumulator.ReduceMax128(vector, seed);
}
