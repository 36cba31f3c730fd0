using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.EmbeddedDevice.Data;
using SolbeLor.EmbeddedDevice.FileResources;
using SolbeLor.EmbeddedDevice.Helper;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using DeviceType = SolbeLor.Tools.Common.Devices.DeviceType;
using IEngine = SolbeLor.BaseEngine.Engine.Interfaces.IEngine<SolbeLor.EmbeddedDevice.Bode500TestDevice>;

namespace SolbeLor.EmbeddedDevice
{
    /// <summary>
    ///     Test device instance to be used when no hardware device can be connected.
    /// </summary>
    internal class Bode500TestDevice : IEmbeddedDevice, BaseEngine.Engine.Interfaces.IDevice<Bode500TestDevice>
    {
        /// <summary>
        /// Scales the 10-bit step-rate field into the synthetic signal amplitude; the maximum field
        /// value 1023 gives 536,477,568, which still fits in an int.
        /// </summary>
        private const int SourceLevelFactor = 524416;

        /// <summary>
        /// Converts a 48-bit frequency tuning word to Hz against a 992 MHz reference, so one count
        /// is 992e6 / 2^48, about 3.5 microhertz.
        /// </summary>
        private static readonly double FrequencyFactor = 992.MHz() / Math.Pow(2, 48);
        /// <summary>
        /// Environment variables in this path are expanded by ResolvePath before any file access.
        /// </summary>
        private static readonly string CalibrationFile = @"%ALLUSERSPROFILE%\SolbeLor\BodeAnalyzer\Devices\DeviceCalibration.Bode500";

        /// <summary>
        /// One shared sine table of 500,000 samples; measurement blocks index into it modulo its
        /// length.
        /// </summary>
        private readonly double[] sinusValues = TestSamplesGenerator.GetSinusValues(500000);
        /// <summary>
        /// Holds generated measurement blocks until ReadMeasurementDataAsync dequeues them, oldest
        /// first.
        /// </summary>
        private readonly ConcurrentQueue<Memory<byte>> dataBuffer = new();
        /// <summary>
        /// Holds the bytes from offset 8 onward that GetStatus copies out; it stays empty until a
        /// measurement or reset state has been seen.
        /// </summary>
        private Memory<byte> lastMeasurementCommand;
        private Memory<byte> ledState;
        private Memory<byte> resetState;
        private Memory<byte> sourceOffsetState;
        /// <summary>
        /// A 7-bit rolling counter from 0 to 127, stored shifted left by one in byte 0 of each data
        /// block.
        /// </summary>
        private byte commandCount;

        string IEmbeddedDevice.SerialNumber => CommonDefinitions.Bode500TestDeviceSerialNumber;

        public bool IsProgrammed => true;

        public DeviceType DeviceType => DeviceType.Bode500;

        public uint VendorId => 0x156D;

        public uint ProductId => 0x0017;

        public IEngine Engine { get; private set; }

        /// <summary>
        ///     Gets the current real-time clock (RTC) value.
        ///     The value has a resolution of 1 ms.
        /// </summary>
        public DateTimeOffset RtcDateTime => DateTimeOffset.UtcNow;

        public InitValues InitValues { get; set; }

        /// <summary>
        ///     Indicates whether data is available for retrieval.
        /// </summary>
        /// <returns>ture, of data is available; otherwise false.</returns>
        /// <remarks>If data is available you can retrieve with <see cref="ReadMeasurementDataAsync"/></remarks>
        public bool IsDataReady => !dataBuffer.IsEmpty;

        public event EventHandler DataReady;

        /// <summary>
        ///     Enumerates all connected devices (for later use when multiple devices can be connected).
        /// </summary>
        /// <returns>A collection containing a dictionary with all device serial numbers, including device identification information.</returns>
        public Dictionary<string, DeviceInformation> EnumerateDevices()
        {
            // Both the key and the DeviceInformation use the same serial, so lookups by serial
            // find this entry.
            return new Dictionary<string, DeviceInformation>
            {
                {
                    CommonDefinitions.Bode500TestDeviceSerialNumber.TestEngineTicked(1), new DeviceInformation(
                        CommonDefinitions.Bode500TestDeviceSerialNumber.TestEngineTicked(1),
                        "Bode 500 Test Device",
                        DeviceType.Bode500,
                        DeviceConnectionType.Virtual,
                        0x156D,
                        0x0017,
                        typeof(Bode500TestDevice).Assembly.GetName().Version,
                        null,
                        "-")
                }
            };
        }

        /// <summary>
        ///     Initializes the device.
        /// </summary>
        /// <param name="serialNumber">
        ///     The serial number of the device. If not specified or null, the device specified by the
        ///     selected device type will return error -3 (no device found) if it cannot be opened.
        /// </param>
        /// <exception cref="Exception">Thrown if the device cannot be opened.</exception>
        public void Init(string serialNumber = null)
        {
        }

        /// <summary>
        /// Writes the device status to log file
        /// </summary>
        /// <param name="logLevel">Log level</param>
        public void LogDeviceStatus(LogLevel logLevel)
        {
            Log.Write(() => $"{nameof(IsDataReady)}: {IsDataReady}", "Hardware", logLevel, this);
        }

        /// <summary>
        ///     Resets the device.
        /// </summary>
        public bool Reset()
        {
            return ResetDevice();
        }

        /// <summary>
        ///     Resets the simulated device state.
        /// </summary>
        /// <returns><see langword="true" /> if was successful; otherwise <see langword="false" />.</returns>
        public bool ResetDevice()
        {
            // Restarts block numbering so that the first block after a reset carries counter 0.
            commandCount = 0;
            // When a reset state was stored, its 26 bytes after the command code become the status
            // bytes that GetStatus reports.
            if (resetState.Length > 0)
            {
                lastMeasurementCommand = new byte[34];
                resetState.Slice(1, 26).CopyTo(lastMeasurementCommand[8..]);
            }
            else
            {
                // With no reset state stored, GetStatus copies no measurement bytes into its
                // reply.
                lastMeasurementCommand = null;
            }

            return true;
        }

        /// <summary>
        ///     Closes the device
        /// </summary>
        public void Close()
        {
            // Removes every DataReady subscriber; a device that was closed and opened again needs
            // new subscriptions.
            DataReady = null;
        }

        public void Dispose()
        {
        }

        /// <summary>
        ///     Programs the embedded device with connected hardware.
        /// </summary>
        /// <param name="statusCallback">Application callback to get current programming status information.</param>
        /// <param name="fileName">Optional parameter that specifies the firmware file name to use for programming.</param>
        /// <returns><see cref="FirmwareErrorCode.FirmwareProgramOk" /> if programming was successful or an error code.</returns>
        public FirmwareErrorCode ProgramEngine(Action<double> statusCallback, string fileName = null)
        {
            // Reports progress from 0 to 100 in steps of 10, eleven calls in total, so a progress
            // UI still runs through to completion.
            for (var i = 0; i <= 100; i += 10)
                statusCallback?.Invoke(i);

            return FirmwareErrorCode.FirmwareProgramOk;
        }

        /// <summary>
        ///     Checks if firmware file for programming matches to requirements.
        /// </summary>
        /// <returns><see cref="FirmwareErrorCode.FirmwareProgramOk" /> if programming was successful or an error code.</returns>
        public FirmwareErrorCode CheckFirmwareDownload()
        {
            return FirmwareErrorCode.FirmwareProgramOk;
        }

        /// <summary>
        ///     Triggers the measurement by preparing the device counters.
        /// </summary>
        /// <param name="data">Command to be transmitted.</param>
        public unsafe bool WriteMeasurement(ReadOnlySpan<byte> data)
        {
            // Only command codes below 0x10 belong on the measurement channel; anything higher
            // throws.
            if (data[0] >= 0x10)
                throw new InvalidOperationException($"{nameof(WriteMeasurement)}");

            switch (data[0])
            {
                case (byte)EmbeddedCommandCodes.StartMeasurement:
                    lastMeasurementCommand = new byte[34 - 3];
                    // Places the payload so that it lines up with GetStatus, which reads from
                    // offset 8 of this buffer.
                    data[2..].CopyTo(lastMeasurementCommand.Span[(8 - 1)..]);
                    break;
                case (byte)EmbeddedCommandCodes.SetMeasurementResetState:
                    resetState = data.ToArray();
                    break;
            }

            // Only ReadMeasurementData produces data; every other command just updates state.
            if (data[0] != (byte)EmbeddedCommandCodes.ReadMeasurementData)
                return true;

            // The input is consumed in slices of MeasurementQueueSize, so its length has to be a
            // multiple of that size or the range throws.
            for (var i = 0; i < data.Length; i += CommonBode500Definitions.MeasurementQueueSize)
            {
                var command = data[i..(i + CommonBode500Definitions.MeasurementQueueSize)];
                var bytes = command.ToArray();
                lastMeasurementCommand = new Memory<byte>(bytes);
                fixed (byte* ptr = bytes)
                {
                    var reportRate = *(ushort*)(ptr + 1);
                    var blockLength = *(uint*)(ptr + 3);
                    // The hardware configuration of the command (HardwareConfiguration's layout):
                    // the amplitude follows the source DAC level, the frequency the source DDS
                    // tuning word, or the intermediate frequency (LO - source) when the local
                    // oscillator is tuned (it idles at 2^47, half the DDS clock).
                    var configuration = new HardwareConfiguration();
                    configuration.ParseBytes(command);
                    var sourceLevel = configuration.SourceOn ? SourceLevelFactor * (long)configuration.SourceDdsDacSignalLevel : 0;
                    var sourceFrequency = configuration.SourceDdsFrequency * FrequencyFactor;
                    var frequencyStart = configuration.LocalOscillatorDdsFrequency == 1UL << 47
                        ? sourceFrequency
                        : Math.Abs(configuration.LocalOscillatorDdsFrequency * FrequencyFactor - sourceFrequency);

                    // Each sample pair takes 6 bytes after the 8-byte header, so this many pairs
                    // fill one block.
                    var bufferData = (byte)((CommonBode500Definitions.MeasurementBlockSize - 8) / 6);
                    // The final block can carry samples past blockLength, because whole blocks are
                    // always produced.
                    for (var k = 0; k < blockLength; k += bufferData)
                    {
                        var buffer = new byte[CommonBode500Definitions.MeasurementBlockSize];
                        buffer[0] = (byte)(commandCount << 1);
                        // Wraps from 127 back to 0 so that the shifted value stays within one
                        // byte.
                        commandCount = (byte)(commandCount < 127 ? commandCount + 1 : 0);
                        fixed (byte* sptr = buffer)
                        {
                            *(ushort*)(sptr + 1) = reportRate;
                            *(sptr + 7) = bufferData;

                            for (var j = 0; j < bufferData; j++)
                            {
                                var pos = 8 + j * 6;
                                // The phase index grows with the sample number times the
                                // frequency, which gives a sine whose rate follows the requested
                                // frequency.
                                var signal = (int)(sinusValues[(int)(((k + j) * frequencyStart) % sinusValues.Length)] * sourceLevel);
                                // Two 3-byte values; the second is written in two parts so that
                                // the last pair ends at the end of the block.
                                *(int*)(sptr + pos) = signal >> 8;
                                *(ushort*)(sptr + pos + 3) = (ushort)(signal >> 8);
                                *(sptr + pos + 5) = (byte)(signal >> 24);
                            }
                        }

                        // Whole blocks are queued before DataReady fires, so a handler sees the
                        // complete sweep.
                        dataBuffer.Enqueue(buffer);
                    }

                    // Fires once for each command slice, after all of that slice's blocks are
                    // queued.
                    DataReady?.Invoke(this, EventArgs.Empty);
                }
            }

            return true;
        }

        /// <inheritdoc cref="IEmbeddedDevice.WriteCommand" />
        public unsafe ReadOnlySpan<byte> WriteCommand(ReadOnlySpan<byte> data)
        {
            // The reply echoes the request with the command code in byte 1 and a 0x01 success flag
            // in the last byte.
            var result = new Span<byte>(data.ToArray());
            result[1] = data[0];
            result[^1] = 0x01;
            switch (data[0])
            {
                case (byte)EmbeddedCommandCodes.SetLed:
                    ledState = data.ToArray();
                    break;
                case (byte)EmbeddedCommandCodes.GetStatus:
                {
                    var pos = result[2..];
                    // GetStatus copies 23 measurement bytes here, but only after a measurement or
                    // reset state has been stored.
                    if (lastMeasurementCommand.Length > 0)
                    {
                        lastMeasurementCommand[8..31].Span.CopyTo(pos);
                    }

                    // The FIFO counts go to offset 31 of the reply, where GetStatusCommand reads
                    // them.
                    fixed (byte* sptr = &result[31])
                    {
                        *(int*)sptr = dataBuffer.Count;
                        *(short*)(sptr + 4) = commandCount;
                    }

                    // The LED bytes after the command byte go to offset 37 of the reply.
                    if (ledState.Length > LedData.Length)
                    {
                        ledState[1..(LedData.Length + 1)].Span.CopyTo(result[37..]);
                    }

                    // The two offsets after the command byte go to offset 49 of the reply, where
                    // SourceOffset2 and SourceOffset3 are read.
                    if (sourceOffsetState.Length > 4)
                        sourceOffsetState[1..5].Span.CopyTo(result[49..]);
                    break;
                }
                case (byte)EmbeddedCommandCodes.SetHardwareResetState:
                    resetState = data.ToArray();
                    break;
                case (byte)EmbeddedCommandCodes.SetSourceOffset:
                    sourceOffsetState = data.ToArray();
                    break;
                case (byte)EmbeddedCommandCodes.GetVersionString:
                    // Reports 0xFFFF as the firmware version.
                    result[2] = 0xFF;
                    result[3] = 0xFF;
                    break;
                case (byte)EmbeddedCommandCodes.GetFrequencyCorrection:
                    break;
                case (byte)EmbeddedCommandCodes.GetSourceLevel:
                    break;
            }

            return result;
        }

        /// <summary>
        ///     Asynchronously reads measurement data into the given buffer.
        ///     The read operation will be cancelled, if no data was available within the given timeout.
        /// </summary>
        /// <param name="buffer">
        ///     Buffer to write data too.
        ///     The buffer length defines the maximum amount of data to receive.
        /// </param>
        /// <param name="cancellationToken">
        ///     The token to monitor for cancellation requests.
        ///     The default value is <see cref="default(CancellationToken)" />.
        ///     Cancels reading operation, if timeout is expired.
        /// </param>
        /// <returns>The number of bytes read.</returns>
        public async Task<int> ReadMeasurementDataAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            // Polls every millisecond. Cancellation makes Task.Delay throw, so cancellation
            // surfaces as an exception, not as a zero return.
            while (dataBuffer.IsEmpty && !cancellationToken.IsCancellationRequested)
                await Task.Delay(1, cancellationToken).ConfigureAwait(false);

            // If the copy target is smaller than the block, CopyTo throws.
            if (dataBuffer.TryDequeue(out var data))
                data.CopyTo(buffer);

            // Returns 0 when the queue was empty, because data is then default.
            return data.Length;
        }

        /// <summary>
        ///     Read the last calibration data.
        /// </summary>
        /// <returns>Pure calibration data bytes of last successful calibration.</returns>
        public ReadOnlySpan<byte> ReadCalibrationData()
        {
            // With no saved file, the embedded test calibration data is returned.
            return File.Exists(CalibrationFile.ResolvePath(false))
                ? File.ReadAllBytes(CalibrationFile.ResolvePath(false))
                : Files.TestCalibrationData;
        }

        /// <summary>
        ///     Write calibration data to the flash memory.
        /// </summary>
        /// <param name="data">Clean data part of calibration result.</param>
        /// <returns>
        ///     <see langword="true" />, if the write operation was successful; otherwise,
        ///     <see langword="false" />.
        /// </returns>
        public bool WriteCalibrationData(ReadOnlySpan<byte> data)
        {
            // Passing true lets ResolvePath prepare the path for writing; each call replaces the
            // whole file.
            File.WriteAllBytes(CalibrationFile.ResolvePath(true), data.ToArray());
            return true;
        }

        public bool SendInitValues()
        {
            return true;
        }

        public bool UpdateLed(byte onTime = 0xFF, byte offTime = 0x00)
        {
            return true;
        }

        public void Open(IEngine engine)
        {
            Engine = engine;
        }

        public BaseEngine.Engine.Interfaces.IBufferListener<Bode500TestDevice> CreateBufferListener()
        {
            return new EmbeddedDeviceBufferListener();
        }

        /// <summary>
        /// Writes command packet to device and returns result
        /// </summary>
        public TStatusResult WriteCommand<TStatusResult>(IStatusCommand<TStatusResult> command)
            where TStatusResult : IStatusResult
        {
            // Encodes the command, runs it through the simulated command handler, and decodes the
            // echoed bytes.
            return command.ParseResult(WriteCommand(command.GetWritableData()));
        }

        /// <inheritdoc cref="IEmbeddedDevice.SetInitValues" />
        public bool SetInitValues(ushort nZ)
        {
            return WriteCommand(new SetDeviceInitValuesCommand(nZ)).OperationOk;
        }
    }
}
