/*
 * Binds FtdiEngine to Bode100R2Device and supplies fixed capability answers, device constants and
 * a flash checker sized for the R2 calibration buffer. It also provides default flash contents
 * from Bode100DefaultMemory and creates Bode100R2EngineCommands in CreateCommands.
 */
using System.Diagnostics.CodeAnalysis;

using SolbeLor.Bode100.Engine.Default;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.FtdiDevice;
using SolbeLor.BaseCommon.ResourceLibrary;

namespace SolbeLor.Bode100.Engine
{
    [ExcludeFromCodeCoverage]
    internal class Bode100R2Engine : FtdiEngine<Bode100R2Device>
    {
        /// <summary>
        /// Casts StaticDevice, so any other device type throws InvalidCastException; devices are
        /// enumerated again on each read.
        /// </summary>
        public static Dictionary<string, DeviceInformation> ConnectedDevices =>
            ((FtdiUsbDevice<Bode100R2Device>)StaticDevice).EnumerateDevices();

        public override bool SupportGroundLoopMeasurement => false;
        public override bool HasLedIndicators => false;
        public override bool IsSourcePowerOnDelayRequired => false;
        public override bool IsSourceAttenuatorChangeDelayRequired => true;
        public override FlashDataCheckBase FlashDataChecker => new Bode100R2FlashDataCheck();

        internal override uint ProductId => 16;

        /// <summary>
        /// Rebuilt on each read with no revision override, so byte 10 comes from the engine-type
        /// branch in DefaultMemory.
        /// </summary>
        internal override byte[] DefaultCalibrationData =>
            Bode100DefaultMemory.DefaultMemory(this, null);

        internal override ushort DeviceRevisionAddress => 10;

        public Bode100R2Engine(string serialNumber)
            : base(serialNumber)
        {
        }

        protected override IEngineCommands CreateCommands()
        {
            return new Bode100R2EngineCommands(this);
        }
    }
}
