/*
 * Binds the analyzer to the FTDI engine base by supplying the product id, flash addresses, feature
 * flags, checksum handler, default calibration image and command set. It also ensures that an
 * auxiliary measurement starts with a queued command.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.FRAnalyzer.Engine.Default;
using SolbeLor.FtdiDevice;

namespace SolbeLor.FRAnalyzer.Engine
{
    [ExcludeFromCodeCoverage]
    internal class FRAnalyzerEngine : FtdiEngine<FRAnalyzerDevice>
    {
        /// <summary>
        /// Enumerates through the shared static device, which must be an
        /// FtdiUsbDevice&lt;FRAnalyzerDevice&gt;, or the cast throws.
        /// </summary>
        public static Dictionary<string, DeviceInformation> ConnectedDevices => ((FtdiUsbDevice<FRAnalyzerDevice>)StaticDevice).EnumerateDevices();

        public override bool SupportGroundLoopMeasurement => true;

        public override bool HasLedIndicators => true;

        public override bool IsSourcePowerOnDelayRequired => false;

        public override bool IsSourceAttenuatorChangeDelayRequired => true;

        /// <summary>
        /// Each access creates a new checker.
        /// </summary>
        public override FlashDataCheckBase FlashDataChecker => new FRAnalyzerFlashDataCheck();

        internal override uint ProductId => 15;

        /// <summary>
        /// The image is rebuilt on every access. Passing 0 replaces the default revision byte of 1,
        /// so this image reports revision 0.
        /// </summary>
        internal override byte[] DefaultCalibrationData => FRAnalyzerDefaultMemory.DefaultMemory(this, 0u);

        internal override ushort DeviceRevisionAddress => 1;

        internal ushort DeviceOptionAddress => 2;

        /// <summary>
        /// Reads the option byte straight from the loaded flash; the default image leaves this byte
        /// at 0.
        /// </summary>
        internal int DeviceOption => Flash.Span[DeviceOptionAddress];

        public FRAnalyzerEngine(string serialNumber) : base(serialNumber) => CheckForPhaseShiftError = true;

        /// <summary>
        /// Seeds a default revision 0 command when none has been queued, so the base call always
        /// sees a non-null LastCommandQueued.
        /// </summary>
        public override bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck = false)
        {
            if (LastCommandQueued == null)
            {
                IUsbChipCommandDefinition lastCommandDefinition = new FRAnalyzerCommandDefinition();
                LastCommandQueued = lastCommandDefinition;
            }
            return base.PerformAuxiliaryMeasurement(performGroundLoopCheck);
        }

        protected override IEngineCommands CreateCommands() => new FRAnalyzerEngineCommands<FRAnalyzerDevice>(this);
    }
}
