using SolbeLor.FtdiDevice.FtdiWin;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.FtdiDevice;

internal abstract partial class FtdiEngineCommands<TDevice>
{
    /// <summary>
    /// Reads bufferSize bytes of a response. While nothing has arrived it waits until the engine
    /// token is cancelled (the callers bound the wait with CancelAfter); a read that delivers only
    /// part of the response is repeated up to tries times.
    /// </summary>
    /// <returns>The response, or null when it did not arrive completely.</returns>
    private byte[]? ReadRxBuffer(int bufferSize, int tries)
    {
        var buffer = new byte[bufferSize];
        while (!Engine.CancellationToken.IsCancellationRequested)
        {
            var bytesRead = engine.Device.ReadMeasurement(buffer, bufferSize);
            if (bytesRead == bufferSize)
            {
                return buffer;
            }

            if (bytesRead > 0 && --tries <= 0)
            {
                return null;
            }

            ThreadTools.WaitForHardware();
        }

        return null;
    }

    /// <summary>
    /// A command to the device's command stream.
    /// </summary>
    protected sealed class EngineCommand(params byte[] command)
    {
        public static readonly EngineCommand ReadFirmwareVersion = new(0x01);
        public static readonly EngineCommand ReadFlash = new(0x02);
        public static readonly EngineCommand WriteFlash = new(0x03);
        public static readonly EngineCommand Measurement = new(0x04);
        public static readonly EngineCommand AuxiliaryMeasurement = new(0x05);
        public static readonly EngineCommand GroundLoopMeasurement = new(0x06);
        public static readonly EngineCommand StatusTest = new(0x07);

        public byte[] Command { get; } = command;

        /// <summary>
        /// Ends a measurement: the LEDs to show and whether the source goes off (bits 0 to 2).
        /// </summary>
        public static EngineCommand FinalizeMeasurement(bool redLed, bool greenLed, bool sourceOff) =>
            new(0x08, (byte)((redLed ? 1 : 0) | (greenLed ? 2 : 0) | (sourceOff ? 4 : 0)));
    }

    /// <summary>
    /// The status the device returns to a status test; bit 0 of the first byte tells that a flash
    /// write has completed.
    /// </summary>
    private readonly struct StatusSampleMask(byte[]? status)
    {
        public bool IsDataWritten => status is { Length: > 0 } && (status[0] & 0x01) != 0;
    }
}

/// <summary>
/// Error numbers of <see cref="BaseEngine.Engine.EngineException"/> raised by the FTDI devices.
/// </summary>
internal enum EngineCodes
{
    USBReadFailed = 1
}
