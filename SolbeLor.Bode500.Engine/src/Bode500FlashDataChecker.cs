/*
 * Bode500 flash check that accepts any contents: the size comes from CalibrationBufferSize,
 * CheckFlashData returns true, and the control value is 0 for every input.
 */
using System;
using SolbeLor.BaseCommon;
using static SolbeLor.BaseCommon.CommonBode500Definitions;

namespace SolbeLor.Bode500.Engine;

/// <summary>
/// Bode500 specified calibration flash checker class.
/// </summary>
internal class Bode500FlashDataChecker : FlashDataCheckBase
{
    /// <inheritdoc />
    public override int FlashMemorySize => CalibrationBufferSize;

    /// <inheritdoc />
    public override bool CheckFlashData(ReadOnlySpan<byte> flash)
    {
        return true;
    }

    /// <inheritdoc />
    protected override int CalculateControlValue(ReadOnlySpan<byte> buffer, int lengthToCheck)
    {
        return 0;
    }
}
