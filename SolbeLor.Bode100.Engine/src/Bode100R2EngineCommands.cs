/*
 * Gives FtdiEngineCommands the R2 flash size, the embedded firmware image and the firmware version
 * expected on the device.
 */
using System.Diagnostics.CodeAnalysis;

using SolbeLor.Bode100.Engine.FileResources;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.FtdiDevice;
using SolbeLor.BaseCommon;

namespace SolbeLor.Bode100.Engine
{
    [ExcludeFromCodeCoverage]
    internal class Bode100R2EngineCommands : FtdiEngineCommands<Bode100R2Device>
    {
        public override int FlashMemorySize => CommonBode100R2Definitions.CalibrationBufferSize;

        /// <summary>
        /// Files.Bode100R2 reads the embedded resource again on every access.
        /// </summary>
        public override byte[] FirmwareFromResource => Bode100.Engine.FileResources.Files.Bode100R2;

        public override uint? ExpectedFirmwareVersion =>
            Bode100.Engine.FileResources.Files.CurrentFirmwareVersion;

        public Bode100R2EngineCommands(FtdiEngine<Bode100R2Device> engine)
            : base(engine)
        {
        }
    }
}
