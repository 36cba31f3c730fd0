using SolbeLor.Tools.Common.Enumerations;

namespace SolbeLor.Tools.Common.Units
{
    /// <summary>
    /// SI prefix symbols; the value is the power of ten the symbol stands for.
    /// </summary>
    public enum ExponentSymbol
    {
        f = -15,
        p = -12,
        n = -9,
        [Alias("u")]
        µ = -6,
        m = -3,
        None = 0,
        k = 3,
        M = 6,
        G = 9,
        T = 12,
    }
}
