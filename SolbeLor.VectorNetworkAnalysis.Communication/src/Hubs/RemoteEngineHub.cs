/*
 * Exposes one measurement device to SignalR clients: hub methods forward to configuration.Device,
 * and device events are pushed back to the caller that ran Init. SignalR creates hub instances per
 * call, so state that must outlive a call lives in the injected configuration object. That state
 * is the device, the caller's connection id and the token source that cancels pending measurement
 * reads. Init must run before the methods that dereference Device without a null check. Close,
 * also run on disconnect, sets Device back to null.
 */
using Microsoft.AspNetCore.SignalR;

using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.EmbeddedDevice;
using SolbeLor.EmbeddedDevice.Helper;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;

using static SolbeLor.Tools.Common.Logging.Log;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Hubs
{
    internal class RemoteEngineHub : Hub
    {
        private readonly MeasurementHubWithEngineConfiguration configuration;

        public RemoteEngineHub(MeasurementHubConfiguration configuration)
        {
            // Any configuration that is not the derived type throws InvalidCastException here.
            this.configuration = (MeasurementHubWithEngineConfiguration)configuration;
        }

        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            if (exception != null)
            {
                Write(() => exception.Message, "Hardware", LogLevel.Error, this, exception);
            }

            // Close cancels pending reads and releases the device before the close callback is
            // awaited with the configured serial number.
            Close();
            await configuration.CloseDeviceCallback(configuration.SerialNumber).ConfigureAwait(false);
            await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
        }

        public void Init(string? serialNumber = null, LogLevel logLevel = LogLevel.Warning)
        {
            // The caller proxy is captured so that device events raised after this call still
            // reach the connection that ran Init.
            var client = Clients.Caller;
            configuration.MeasurementClientId = Context.ConnectionId;

            Level = logLevel;
            Write(() => $"Init: {Context.ConnectionId}", "Engine", LogLevel.Warning);

            if (configuration.Device != null)
            {
                configuration.Device.DataReady -= DeviceOnOnDataReady;
                if (configuration.Device is Bode500R1Device bode500R1Device1)
                {
                    bode500R1Device1.LedError -= DeviceOnOnLedError;
                    bode500R1Device1.TemperatureUpdate -= DeviceOnLedTemperatureUpdate;
                }
            }

            // The test device is chosen only when the upper-cased serial starts with the test
            // prefix. A null serial makes the conditional null, which is not true, so Init() with
            // no arguments creates a Bode500R1Device.
            configuration.Device = serialNumber?.ToUpperInvariant().StartsWith(CommonDefinitions.Bode500TestDeviceSerialNumber) != true ? new Bode500R1Device() : new Bode500TestDevice();
            configuration.Device.DataReady += DeviceOnOnDataReady;
            if (configuration.Device is Bode500R1Device bode500R1Device)
            {
                bode500R1Device.LedError += DeviceOnOnLedError;
                bode500R1Device.TemperatureUpdate += DeviceOnLedTemperatureUpdate;
            }

            void DeviceOnOnDataReady(object? sender, EventArgs args)
            {
                // SendAsync is not awaited, so the device event handler does not wait for the
                // client.
                client.SendAsync("IsDataReady");
            }

            void DeviceOnOnLedError(object? sender, EventArgs args)
            {
                client.SendAsync("LedError");
            }

            void DeviceOnLedTemperatureUpdate(object? sender, EventArgs<(double mainBoardTemperature, double laserDevice1Temperature, double laserDevice2Temperature)> args)
            {
                var (mainBoardTemperature, laserDevice1Temperature, laserDevice2Temperature) = args.Value;
                client.SendAsync("TemperatureUpdate", mainBoardTemperature, laserDevice1Temperature, laserDevice2Temperature);
            }

            // Replacing the token source cancels any read still waiting on the old token before
            // the new device is initialised.
            ResetCancellationTokenSource();
            configuration.Device.Init();
        }

        public void LogDeviceStatus(LogLevel logLevel)
        {
            configuration.Device.LogDeviceStatus(logLevel);
        }

        public bool Reset()
        {
            // ResetCancellationTokenSource always returns true, so the && never skips the device
            // reset; it only makes pending reads cancel first.
            return ResetCancellationTokenSource() && configuration.Device.Reset();
        }

        public bool ResetDevice()
        {
            return ResetCancellationTokenSource() && configuration.Device.ResetDevice();
        }

        public void Close()
        {
            ResetCancellationTokenSource();
            configuration.Device?.Close();
            // Once Device is null, the methods that use it directly throw until Init runs again.
            // GetIsProgrammed returns false instead, and ReadMeasurementDataAsync throws
            // InvalidOperationException.
            configuration.Device = null;
            Write(() => $"Close: {Context.ConnectionId}", "Engine", LogLevel.Warning);
        }

        public bool GetIsProgrammed()
        {
            return configuration.Device?.IsProgrammed ?? false;
        }

        public DateTimeOffset GetRtcDateTime()
        {
            return configuration.Device.RtcDateTime;
        }

        public bool GetIsDataReady()
        {
            return configuration.Device.IsDataReady;
        }

        public FirmwareErrorCode ProgramEngine()
        {
            Write(() => $"ProgramEngine: {Context.ConnectionId}", "Engine", LogLevel.Warning);

            ResetCancellationTokenSource();

            // Each progress value the device reports is sent to the caller as ProgramEngineStatus
            // without waiting for delivery.
            var result = configuration.Device.ProgramEngine(d => { Clients.Caller.SendAsync("ProgramEngineStatus", d); });
            return result;
        }

        public FirmwareErrorCode CheckFirmwareDownload()
        {
            return configuration.Device.CheckFirmwareDownload();
        }

        public bool WriteMeasurement(byte[] data)
        {
            return configuration.Device.WriteMeasurement(data);
        }

        public byte[] WriteCommand(byte[] commandDataBytes)
        {
            // The factory turns the raw bytes into a status command, and the device's result is
            // turned back into bytes for the client.
            var command = StatusCommandFactory.Create(commandDataBytes);
            var result = configuration.Device.WriteCommand(command);
            var resultBytes = result.GetResultBytes();
            return resultBytes;
        }

        public async Task<byte[]> ReadMeasurementDataAsync()
        {
            // A missing token source is created on demand when a device exists. If neither exists,
            // the next check throws with the token-source name.
            if (configuration.ReadDataCancellationTokenSource == null && configuration.Device != null)
            {
                ResetCancellationTokenSource();
            }

            if (configuration.ReadDataCancellationTokenSource == null)
            {
                throw new InvalidOperationException(nameof(configuration.ReadDataCancellationTokenSource));
            }

            if (configuration.Device == null)
            {
                throw new InvalidOperationException(nameof(configuration.Device));
            }

            var data = new byte[CommonBode500Definitions.MeasurementDataReadBufferSize];
            var readLength = await configuration.Device.ReadMeasurementDataAsync(data, configuration.ReadDataCancellationTokenSource.Token).ConfigureAwait(false);
            // An empty array means nothing was read or cancellation was requested on the current
            // token source. Otherwise the whole fixed-size buffer is returned, whatever readLength
            // was.
            if (readLength <= 0 || configuration.ReadDataCancellationTokenSource.IsCancellationRequested)
            {
                return Array.Empty<byte>();
            }

            return data;
        }

        public byte[] ReadCalibrationData()
        {
            // The calibration data is copied into a new array for transfer to the client.
            return configuration.Device.ReadCalibrationData().ToArray();
        }

        public bool WriteCalibrationData(byte[] data)
        {
            return configuration.Device.WriteCalibrationData(data);
        }

        public bool SendInitValues(InitValues initValues)
        {
            // The values are stored on the device first, and the device's send then uses them.
            configuration.Device.InitValues = initValues;
            return configuration.Device.SendInitValues();
        }

        public bool UpdateLed(byte onTime = 255, byte offTime = 0)
        {
            return configuration.Device.UpdateLed(onTime, offTime);
        }

        private bool ResetCancellationTokenSource()
        {
            // Cancelling before replacing ends any read awaiting the old token. The result is
            // always true, so callers can chain this method with &&.
            configuration.ReadDataCancellationTokenSource?.Cancel();
            configuration.ReadDataCancellationTokenSource = new CancellationTokenSource();
            return true;
        }
    }
}
