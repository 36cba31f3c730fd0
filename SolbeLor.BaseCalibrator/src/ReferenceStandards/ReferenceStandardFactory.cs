using System;
using System.Collections.Generic;
using Properties = SolbeLor.BaseCalibrator.Properties;

namespace SolbeLor.BaseCalibrator.ReferenceStandards;

/// <summary>
/// Factory for reference standard objects
/// </summary>
internal static class ReferenceStandardFactory
{
    /// <summary>
    /// Dictionary of available reference stadtards
    /// </summary>
    private static readonly Dictionary<uint, Func<IReferenceStandard>> Creators = new()
        {
            { 1, () => new Rosenberger() },
        };

    /// <summary>
    /// Create new reference standard as <see cref="IReferenceStandard"/>
    /// </summary>
    /// <param name="index">Index of the reference standard</param>
    /// <exception cref="ArgumentOutOfRangeException">Unknown index</exception>
    /// <returns>Instance of the requestend reference standard</returns>
    public static IReferenceStandard CreateStandard(uint index)
    {
        // Only index 1 is registered; any other index throws.
        if (Creators.TryGetValue(index, out var creator))
        {
            return creator();
        }

        throw new ArgumentOutOfRangeException(nameof(index), string.Format(Properties.Resources.InvalidStandardIndex, index));
    }
}
