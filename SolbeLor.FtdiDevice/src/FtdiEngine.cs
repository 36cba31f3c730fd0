/*
 * Base for FTDI-backed USB engines whose disposal cleanup runs once: it shuts the engine down only
 * on explicit disposal, then disposes the underlying FtdiDevice if one exists.
 */
using System.Threading;
using SolbeLor.BaseEngine.Engine;

namespace SolbeLor.FtdiDevice;

internal abstract class FtdiEngine<TDevice> : UsbChipEngine<TDevice> where TDevice : FtdiUsbDevice<TDevice>, new() {
    private volatile int disposeCount;

    public override int HardwareTimeout => CommonFtdiDefinitions.HardwareTimeout;

    protected FtdiEngine(string serialNumber) : base(serialNumber) { }

    ~FtdiEngine() => Dispose(false);

    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
        // Only the first caller, whether explicit or from the finalizer, runs cleanup, because of
        // the interlocked increment. Every call still raises the count, which is what
        // ThrowIfDisposed checks.
        if (Interlocked.Increment(ref disposeCount) == 1) {
            if (disposing) {
                ShutDown(false);
            }
            Device.FtdiDevice?.Dispose();
        }
    }
    protected override void ThrowIfDisposed() {
        if (disposeCount > 0) throw new EngineDisposedException(GetType().Name);
    }
}
