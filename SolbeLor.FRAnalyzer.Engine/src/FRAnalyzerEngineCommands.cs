/*
 * Command set for the analyzer's FTDI engine. It differs from its base only in the flash size,
 * taken from the calibration buffer size, and the firmware image, fetched through Files on each
 * access.
 */
using System.Diagnostics.CodeAnalysis;
using SolbeLor.BaseCommon;
using SolbeLor.FRAnalyzer.Engine.FileResources;
using SolbeLor.FtdiDevice;

namespace SolbeLor.FRAnalyzer.Engine
{
    [ExcludeFromCodeCoverage]
    internal class FRAnalyzerEngineCommands<TDevice> : FtdiEngineCommands<TDevice> where TDevice : FtdiUsbDevice<TDevice>, new()
    {
        public override int FlashMemorySize => CommonFRAnalyzerDefinitions.CalibrationBufferSize;

        public override byte[] FirmwareFromResource => Files.FRAnalyzer;

        public FRAnalyzerEngineCommands(FtdiEngine<TDevice> engine) : base(engine) { }
    }
}
