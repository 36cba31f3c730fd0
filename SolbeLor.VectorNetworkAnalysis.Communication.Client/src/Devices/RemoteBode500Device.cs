/*
 * A device proxy that forwards each operation by method name over a SignalR hub connection,
 * blocking on Result for the synchronous members. Open must be called before any other call: it
 * copies the static CurrentHubConnection, registers handlers that turn hub-pushed messages into
 * this class's events, and stores the engine. Close stops the connection and clears the field,
 * after which members that use connection! throw a NullReferenceException. ProgramEngine stores
 * its callback so that progress messages arriving during the blocking call can reach it. Span
 * arguments are copied to arrays before sending, and returned byte arrays are copied into caller
 * buffers or wrapped as spans.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.EmbeddedDevice;
using SolbeLor.EmbeddedDevice.Helper;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Client.Devices
{
    internal sealed class RemoteBode500Device : IEmbeddedDevice, IDevice<RemoteBode500Device>
    {
        /// <summary>
        /// Null until Open assigns it from CurrentHubConnection, and set back to null by Close.
        /// </summary>
        private HubConnection? connection;

        /// <summary>
        /// Stored by ProgramEngine and invoked from the ProgramEngineStatus handler registered in
        /// Open.
        /// </summary>
        private Action<double>? programEngineStatusCallback;

        /// <summary>
        /// Static and shared by every instance, so it must be assigned before Open, which copies
        /// it.
        /// </summary>
        internal static HubConnection? CurrentHubConnection { get; set; }

        public IEngine<RemoteBode500Device>? Engine { get; private set; }

        public DeviceType DeviceType => DeviceType.Bode500;

        public uint VendorId => 0x156d;

        public uint ProductId => 0x17;

        public string? SerialNumber { get; private set; }

        /// <summary>
        /// Each read of this property makes a blocking round trip to the hub.
        /// </summary>
        public bool IsProgrammed => connection!.InvokeAsync<bool>("GetIsProgrammed").Result;

        public DateTimeOffset RtcDateTime => connection!.InvokeAsync<DateTimeOffset>("GetRtcDateTime").Result;

        public InitValues InitValues { get; set; }

        public bool IsDataReady => connection!.InvokeAsync<bool>("GetIsDataReady").Result;

        public event EventHandler? DataReady;

        public event EventHandler? LedError;

        public event EventHandler<EventArgs<(double cpu, double t1, double t2)>>? TemperatureUpdate;

        public Dictionary<string, DeviceInformation> EnumerateDevices() => throw new NotSupportedException();

        public void Init(string? serialNumber = null)
        {
            SerialNumber = serialNumber;
            // The current Log.Level is sent along with the serial number.
            connection!.InvokeAsync(nameof(Init), serialNumber, Log.Level);
        }

        public void LogDeviceStatus(LogLevel logLevel) => connection!.InvokeAsync(nameof(LogDeviceStatus), logLevel);

        public bool ResetDevice() => connection!.InvokeAsync<bool>(nameof(ResetDevice)).Result;

        public void Close()
        {
            connection!.InvokeAsync(nameof(Close));
            // Close is requested on the hub before the connection is stopped, and the StopAsync
            // task is discarded.
            _ = connection?.StopAsync();
            connection = null;
        }

        public void Dispose() => connection?.InvokeAsync(nameof(Dispose));

        public FirmwareErrorCode ProgramEngine(Action<double> statusCallback, string? fileName = null)
        {
            programEngineStatusCallback = statusCallback;
            // While this blocks, ProgramEngineStatus messages handled in Open pass progress values
            // to the stored callback.
            var result = connection!.InvokeAsync<FirmwareErrorCode>(nameof(ProgramEngine)).Result;
            return result;
        }

        public FirmwareErrorCode CheckFirmwareDownload() => connection!.InvokeAsync<FirmwareErrorCode>(nameof(CheckFirmwareDownload)).Result;

        public bool Reset() => connection!.InvokeAsync<bool>(nameof(Reset)).Result;

        /// <summary>
        /// A ReadOnlySpan cannot be boxed into the argument list, so the data is copied to an array
        /// first.
        /// </summary>
        public bool WriteMeasurement(ReadOnlySpan<byte> data) => connection!.InvokeAsync<bool>(nameof(WriteMeasurement), data.ToArray()).Result;

        public TStatusResult WriteCommand<TStatusResult>(IStatusCommand<TStatusResult> command)
            where TStatusResult : IStatusResult
        {
            var result = connection!.InvokeAsync<byte[]>(nameof(WriteCommand), command.GetWritableData()).Result;
            // The factory builds a result from the raw reply bytes; the cast throws
            // InvalidCastException if that result is not a TStatusResult.
            return (TStatusResult)StatusResultFactory.CreateResult(result);
        }

        public async Task<int> ReadMeasurementDataAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            var data = await connection!.InvokeAsync<byte[]>(nameof(ReadMeasurementDataAsync), cancellationToken).ConfigureAwait(false);
            // This throws ArgumentException if buffer is shorter than the reply; for a 512-byte
            // reply into a 4096-byte buffer, the method copies and returns 512.
            data.CopyTo(buffer);
            Log.Write(() => $"{nameof(ReadMeasurementDataAsync)}: {data.Length}", "Hardware", LogLevel.Debug, this);
            return data.Length;
        }

        public ReadOnlySpan<byte> ReadCalibrationData() => connection!.InvokeAsync<byte[]>(nameof(ReadCalibrationData)).Result;

        public bool WriteCalibrationData(ReadOnlySpan<byte> data) => connection!.InvokeAsync<bool>(nameof(WriteCalibrationData), data.ToArray()).Result;

        /// <summary>
        /// Sends whatever InitValues holds at the time of the call, so the property must be set
        /// first.
        /// </summary>
        public bool SendInitValues() => connection!.InvokeAsync<bool>(nameof(SendInitValues), InitValues).Result;

        public bool UpdateLed(byte onTime = 0xff, byte offTime = 0x00) => connection!.InvokeAsync<bool>(nameof(UpdateLed), onTime, offTime).Result;

        public void Open(IEngine<RemoteBode500Device> engine)
        {
            connection = CurrentHubConnection;

            // Handler names must match the message names the hub sends.
            connection!.On<double>("ProgramEngineStatus", d =>
            {
                programEngineStatusCallback?.Invoke(d);
            });
            connection.On("IsDataReady", () =>
            {
                Log.Write(() => "IsDataReady", "Hardware", LogLevel.Debug, this);
                DataReady?.Invoke(this, EventArgs.Empty);
            });
            connection.On("LedError", () =>
            {
                Log.Write(() => "LedError", "Hardware", LogLevel.Warning, this);
                LedError?.Invoke(this, EventArgs.Empty);
            });
            connection.On<double, double, double>("TemperatureUpdate", (cpu, t1, t2) =>
            {
                // The three doubles are packed into one tuple payload for the event.
                TemperatureUpdate?.Invoke(this, new EventArgs<(double cpu, double t1, double t2)>((cpu, t1, t2)));
            });

            Engine = engine;
        }

        /// <summary>
        /// The listener is created locally and makes no hub call.
        /// </summary>
        public IBufferListener<RemoteBode500Device> CreateBufferListener() => new EmbeddedDeviceBufferListener();
    }
}
