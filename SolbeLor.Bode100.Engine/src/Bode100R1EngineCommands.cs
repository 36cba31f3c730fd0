/*
 * Forwards engine-level commands to the device the engine currently holds: measurement writes,
 * calibration EEPROM reads and writes, firmware programming with optional verification, and reset
 * sequences. Commands that need the USB device cast the engine's device to Bode100R1Device first.
 * When that cast yields nothing they return a neutral result. Most failures are passed to
 * VnaErrorHandler, so callers usually get false, an empty span or an error code rather than an
 * exception. Reset follows a fixed order: stop collectors, reinitialise the device, stop the data
 * and command streams, clear pending sample waiters, restart both streams, then initialise the
 * measurement.
 */
namespace SolbeLor.Bode100.Engine
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.ExceptionServices;

    using LibUsbDotNet;

    using SolbeLor.BaseCommon;
    using SolbeLor.BaseCommon.ResourceLibrary;
    using SolbeLor.BaseEngine.Engine;
    using SolbeLor.BaseEngine.Engine.Interfaces;
    using SolbeLor.BaseEngine.Enumerations;
    using SolbeLor.LibUsbDevice;
    using SolbeLor.LibUsbDevice.Interfaces;
    using SolbeLor.Tools.Common.Devices;
    using SolbeLor.Tools.Common.Logging;

    [ExcludeFromCodeCoverage]
    internal class Bode100R1EngineCommands<TDevice> : IEngineCommands where TDevice : class, IDevice<TDevice>, IBode100R1Device, new()
    {
        private readonly string logSource;

        private readonly Bode100R1Engine<TDevice> engine;

        /// <summary>
        /// Read through the engine on every access, so it always reflects the engine's current
        /// device rather than a copy taken at construction.
        /// </summary>
        private TDevice Device => this.engine.Device;

        public Bode100R1EngineCommands(Bode100R1Engine<TDevice> engine)
        {
            this.engine = engine;
            // Built once from the serial number at construction, so a later change of serial
            // number is not reflected in log entries.
            logSource = $"Engine [{this.engine.SerialNumber}]";
        }

        public IEngine Engine => this.engine;

        public event EventHandler<EventArgs<double>> ProgrammingStatusUpdate;

        public bool WriteMeasurementCommand(ReadOnlySpan<byte> command)
        {
            // This checks the device's registration flag, while the catch block below checks the
            // engine's flag. An unregistered device throws instead of returning false.
            if (!Device.RegisteredForMeasurement)
            {
                throw new EngineNotRegisteredForMeasurementException(nameof(WriteMeasurementCommand));
            }

            try
            {
                Device.WriteMeasurement(command);
                return true;
            }
            catch (Exception exp)
            {
                // If the engine is no longer registered when the write fails, the exception is
                // only logged as a warning; otherwise it is escalated. Either way the method
                // returns false.
                if (!Engine.IsRegisteredForMeasurement)
                {
                    Log.Write(() => exp.Message, LogSources.Engine, LogLevel.Warning, Engine, exp);
                }
                else
                {
                    VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(exp));
                }
            }

            return false;
        }

        public bool WriteCalibrationData(ReadOnlySpan<byte> data)
        {
            // A null Device or a TDevice that is not a Bode100R1Device gives a null USB device,
            // and the write returns false without touching hardware.
            var usbDevice = (Device as Bode100R1Device)?.Device;
            if (usbDevice == null)
            {
                return false;
            }

            try
            {
                Bode100R1Programmer.WriteEEPROM(usbDevice, data);
                return true;
            }
            catch (Exception exp)
            {
                VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(exp));
            }

            return false;
        }

        public ReadOnlySpan<byte> ReadCalibrationData()
        {
            var usbDevice = (Device as Bode100R1Device)?.Device;
            if (usbDevice == null)
            {
                // The empty span is returned both here and after a failed read, so callers cannot
                // tell "no USB device" from "read failed".
                return ReadOnlySpan<byte>.Empty;
            }

            try
            {
                return Bode100R1Programmer.ReadEEPROM(usbDevice);
            }
            catch (Exception exp)
            {
                VnaErrorHandler.OnEngineException(this, ExceptionDispatchInfo.Capture(exp));
            }

            return ReadOnlySpan<byte>.Empty;
        }

        public FirmwareErrorCode ProgramEngine(string fileName = null, bool enforceProgramming = true)
        {
            // Demo devices are rejected before the cast, and the null-conditional keeps a missing
            // device from throwing here.
            if (Device?.DeviceType == DeviceType.Demo)
            {
                return FirmwareErrorCode.NotSupportedDeviceType;
            }

            var usbDevice = (Device as Bode100R1Device)?.Device;
            if (usbDevice == null)
            {
                // Early return also to get rid of a warning
                return FirmwareErrorCode.ArgumentNull;
            }

            var err = Bode100R1Programmer.ProgramEngine(usbDevice, this.engine.SerialNumber, this.OnProgrammingStatusUpdate, fileName, enforceProgramming);
            // Only ShouldVerify triggers the extra firmware check; any other result from the
            // programmer is returned unchanged.
            if (err != FirmwareErrorCode.ShouldVerify)
            {
                return err;
            }

            return this.CheckFirmwareDownload();
        }

        public FirmwareErrorCode CheckFirmwareDownload()
        {
            // Verification progress is raised through the same ProgrammingStatusUpdate event as
            // programming progress.
            return Bode100R1Programmer.CheckFirmwareDownload(this.engine.Device, this.engine.SerialNumber, this.OnFirmwareCheckStatusUpdate);
        }

        public bool Reset()
        {
            try
            {
                // Only EngineNotAvailableException is caught in this first stage; any other
                // exception from stopping collectors or Init propagates to the caller.
                this.engine.DataCollectorsStop();
                this.engine.Device.Init();
            }
            catch (EngineNotAvailableException ex)
            {
                Log.Write(() => LogMessages.FailedPerformingHardwareReset, logSource, LogLevel.Error, this, ex);
                return false;
            }

            try
            {
                this.SendDataStopCommand();
                this.SendCommandStopCommand();
                // Pending sample waiters are cleared while both streams are stopped, so none
                // queued before the reset remain once data flows again.
                if (Engine is IInternalEngine engineInternal)
                {
                    engineInternal.TasksWaitingForSamples.Clear();
                }

                this.SendDataStartCommand();
                this.SendCommandStartCommand();

                return Device.InitializeMeasurement();
            }
            catch (Exception exp)
            {
                Log.Write(() => LogMessages.FailedPerformingHardwareReset, logSource, LogLevel.Error, this, exp);
                // InvalidOperationException is only logged, while every other exception is also
                // forwarded to the error handler; all of them yield false.
                if (!(exp is InvalidOperationException))
                {
                    VnaErrorHandler.OnEngineException(this.Engine, ExceptionDispatchInfo.Capture(exp));
                }

                return false;
            }
        }

        public bool ResetDevice()
        {
            // Short-circuit evaluation means the full Reset runs only when the device-level reset
            // reports success.
            return this.engine.Device.ResetDevice() && this.Reset();
        }

        public bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck, ICommandDefinition commandDefinition)
        {
            // Always throws, whatever the arguments.
            throw new NotSupportedException(Exceptions.NotSupportedByDevice);
        }

        internal void SendCommandStopCommand()
        {
            Log.Write(() => LogMessages.SendingCommandStopCommand, logSource, LogLevel.Debug, this);
            Device.WriteCommand([(byte)BulkCommands.CmdStopCmd]);
            Log.Write(() => LogMessages.WaitingForCommandStop, logSource, LogLevel.Debug, this);
            // The fixed 50 ms block is the only wait for the stop; no reply from the device is
            // read to confirm it.
            System.Threading.Thread.Sleep(50);
            Log.Write(() => LogMessages.CommandStopSuccessfull, logSource, LogLevel.Debug, this);
        }

        internal void SendCommandStartCommand()
        {
            // The cancellation token is renewed before commands start again, so a token cancelled
            // during an earlier stop does not affect new work.
            this.engine.ResetCancellationToken();
            Device.WriteCommand([(byte)BulkCommands.CmdStartCmd]);
            System.Threading.Thread.Sleep(50);
            Log.Write(() => LogMessages.CommandStartSuccessfull, logSource, LogLevel.Debug, this);
        }

        internal void SendDataStopCommand()
        {
            Log.Write(() => LogMessages.SendingDataStopCommand, logSource, LogLevel.Debug, this);
            Device.WriteCommand([(byte)BulkCommands.CmdStopData]);
            // Collectors are stopped right after the stop command is written, followed by a
            // slightly longer 60 ms pause.
            this.engine.DataCollectorsStop();
            Log.Write(() => LogMessages.WaitingForDataStop, logSource, LogLevel.Debug, this);
            System.Threading.Thread.Sleep(60);
        }

        internal void SendDataStartCommand()
        {
            Log.Write(() => LogMessages.SendingDataStartCommand, logSource, LogLevel.Debug, this);
            this.engine.ResetCancellationToken();
            Device.WriteCommand([(byte)BulkCommands.CmdStartData]);
            System.Threading.Thread.Sleep(50);
            // The RF DAC start is sent 50 ms after the data start, and the collector is started
            // only after both commands.
            Device.WriteCommand([(byte)BulkCommands.CmdStartRfDac]);
            this.engine.MeasurementDataCollectorStart();
            Log.Write(() => LogMessages.DataStartSuccessfull, logSource, LogLevel.Debug, this);
        }

        private void OnProgrammingStatusUpdate(double status) => ProgrammingStatusUpdate?.Invoke(this.engine, new EventArgs<double>(status));

        /// <summary>
        /// Identical to OnProgrammingStatusUpdate; both raise ProgrammingStatusUpdate with the
        /// engine as sender.
        /// </summary>
        private void OnFirmwareCheckStatusUpdate(double status) => ProgrammingStatusUpdate?.Invoke(this.engine, new EventArgs<double>(status));
    }
}
