/*
 * Sets the base flash check's memory size to the R2 calibration buffer size.
 */
using System.Diagnostics.CodeAnalysis;

using SolbeLor.BaseCommon;

namespace SolbeLor.Bode100.Engine
{
    internal class Bode100R2FlashDataCheck : FlashDataCheckBase
    {
        public override int FlashMemorySize => CommonBode100R2Definitions.CalibrationBufferSize;
    }
}
