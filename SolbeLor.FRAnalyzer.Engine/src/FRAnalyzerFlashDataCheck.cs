/*
 * Checksum handler whose only change from its base is a flash size equal to the calibration buffer
 * size.
 */
using SolbeLor.BaseCommon;

namespace SolbeLor.FRAnalyzer.Engine
{
    internal class FRAnalyzerFlashDataCheck : FlashDataCheckBase
    {
        public override int FlashMemorySize => CommonFRAnalyzerDefinitions.CalibrationBufferSize;
    }
}
