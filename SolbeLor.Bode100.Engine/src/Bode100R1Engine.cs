using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Bode100.Engine.Default;
using SolbeLor.Bode100.Engine.Interfaces;
using SolbeLor.LibUsbDevice.Interfaces;

namespace SolbeLor.Bode100.Engine
{
    [ExcludeFromCodeCoverage]
    internal class Bode100R1Engine<TDevice> : UsbChipEngine<TDevice>, IBode100R1Engine
        where TDevice : class, IDevice<TDevice>, IBode100R1Device, new()
    {
        /// <summary>
        /// Volatile so ThrowIfDisposed on another thread sees the count once Dispose has raised it.
        /// </summary>
        private volatile int disposeCount;
        /// <summary>
        /// Enumerates again on every access; hides the base class member.
        /// </summary>
        public static new Dictionary<string, DeviceInformation> ConnectedDevices => StaticDevice.EnumerateDevices();
        public override bool SupportGroundLoopMeasurement => false;

        /// <summary>
        /// If device do not have an LED with two colors (ex. Bode, red/green),
        /// it has two single LEDs
        /// </summary>
        public override bool HasLedIndicators => false;

        /// <summary>
        /// Source will switch to full power shortly after power-up;
        /// Need to wait for a moment when power on for hardware safety reasons.
        /// </summary>
        public override bool IsSourcePowerOnDelayRequired => true;

        public override bool IsSourceAttenuatorChangeDelayRequired => false;
        /// <summary>
        /// A new checker is created on every access.
        /// </summary>
        public override FlashDataCheckBase FlashDataChecker => new Bode100R1FlashDataCheck();

        internal override uint ProductId => 19;
        internal override byte[] DefaultCalibrationData => Bode100DefaultMemory.DefaultMemory(this);

        /// <param name="serialNumber">
        /// Serial number of the device.
        /// </param>
        public Bode100R1Engine(string serialNumber) : base(serialNumber)
        {
        }
        ~Bode100R1Engine()
        {
            Dispose(false);
        }
        /// <summary>
        /// Address of the device revision
        /// </summary>
        internal override ushort DeviceRevisionAddress => 0x0a;

        protected override void Dispose(bool disposing)
        {
            // call Dispose() of base class
            base.Dispose(disposing);
            // Interlocked increment lets only the first call, from Dispose or the finalizer, shut
            // down and exit the USB library; repeated calls only reach base.Dispose.
            if (Interlocked.Increment(ref disposeCount) == 1)
            {
                // From the finalizer (disposing false) the device is not shut down; only the
                // library exit runs.
                if (disposing)
                {
                    //Shutdown device
                    ShutDown(false);
                }
                LibUsbDotNet.UsbDevice.Exit();
            }
        }
        protected override IEngineCommands CreateCommands()
        {
            return new Bode100R1EngineCommands<TDevice>(this);
        }

        protected override void ThrowIfDisposed()
        {
            if (disposeCount > 0)
                throw new EngineDisposedException(GetType().Name);
        }
    }
}
