/*
 * Opens and drives one USB device for an engine. It finds the device by serial number, or by fixed
 * vendor and product ids when the serial is unknown, then claims interface 0 and opens a command
 * write pipe. On request it also opens a measurement write pipe. Open calls Init and then reads
 * the EEPROM into the engine's Flash to validate the device, resetting it between failed attempts.
 * UsbOpenLock is shared with the Write and Read extensions: Init and CloseDevice take its write
 * side and transfers take its read side, so opening or closing waits for running transfers and
 * blocks new ones. A cached UsbRegistry lets later Init calls reopen the same device without a bus
 * scan.
 */
namespace SolbeLor.LibUsbDevice
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using BaseCommon;
    using BaseCommon.ResourceLibrary;
    using BaseEngine.Engine;
    using BaseEngine.Engine.Interfaces;
    using Tools.Common.Devices;
    using Tools.Common.Logging;
    using Interfaces;
    using LibUsbDotNet;
    using LibUsbDotNet.Main;

    internal class Bode100R1Device :
        IDevice<Bode100R1Device>,
        IBode100R1Device
    {
        /// <summary>
        /// Open makes this many attempts in total, and only the failures before the last one lead
        /// to a reset.
        /// </summary>
        private static readonly int MaxOpenDeviceRetries = 3;

        private UsbRegistry? deviceRegistry;
        /// <summary>
        /// Created on first request by CreateBufferListener and disposed with this device.
        /// </summary>
        private Bode100R1BufferListener? bufferListener;

        public bool RegisteredForMeasurement { get; private set; }

        public ReaderWriterLockSlim UsbOpenLock { get; } = new ReaderWriterLockSlim();

        public DeviceType DeviceType => DeviceType.Receiver;

        public uint VendorId => Bode100R1Programmer.GetVendorId(this.Device!);

        public uint ProductId => Bode100R1Programmer.GetProductId(this.Device!);

        public UsbDevice? Device { get; private set; }

        internal UsbEndpointWriter? CommandPipe { get; private set; }

        internal UsbEndpointWriter? MeasurementPipe { get; private set; }

        private IEngine<Bode100R1Device>? Engine { get; set; }

        public Dictionary<string, DeviceInformation> EnumerateDevices()
        {
            Bode100R1Programmer.ProgramAllDevices();

            return Bode100R1Programmer.EnumerateDevices();
        }

        public void Open(IEngine<Bode100R1Device> engine)
        {
            this.Engine = engine;
            this.Init();

            var isSuccessful = false;
            // Trace with three retries: a failure at i = 0 or i = 1 resets the device and loops
            // again. A failure at i = 2, or any failed reset, rethrows the exception.
            for (var i = 0; i < MaxOpenDeviceRetries && !isSuccessful; i++)
            {
                try
                {
                    this.ReadEEPROM();

                    // Bytes 13 to 18 of the EEPROM image are taken as the ASCII serial number only
                    // when byte 18, the last of them, is nonzero; otherwise the engine keeps its
                    // current serial number.
                    if (this.Engine.Flash.Span[18] != 0)
                    {
                        this.Engine.SerialNumber = Encoding.ASCII.GetString(this.Engine.Flash.Span.Slice(13, 6).ToArray(), 0, 6);
                    }

                    var deviceType = this.Engine.Flash.Span[10];

                    // A type byte outside 16 to 31 counts as a failed attempt and takes the same
                    // retry and reset path as a read error.
                    if (deviceType is < 16 or > 31)
                    {
                        throw new InvalidOperationException("deviceType");
                    }

                    isSuccessful = true;
                }
                catch (Exception exp)
                {
                    Log.Write(
                        () => exp.Message,
                        "Engine",
                        LogLevel.Error,
                        this.Engine);

                    if (i < MaxOpenDeviceRetries -1)
                    {
                        if (this.ResetDevice() == false)
                        {
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        public void Init(string? serialNumber = null)
        {
            Log.Write(
                () => string.Format(LogMessages.PerformingDeviceInit, Engine!.SerialNumber),
                "Engine",
                LogLevel.Debug,
                this);

            // CloseDevice returns false only when there was no device, so this info message is
            // logged on a first open and not on a reopen.
            if (!this.CloseDevice())
            {
                Log.Write(
                    () => string.Format(LogMessages.OpeningUSBDevice, Engine!.SerialNumber),
                    "Engine",
                    LogLevel.Info,
                    this);
            }

            this.UsbOpenLock.EnterWriteLock();
            try
            {

                UsbDevice? device;
                // With no cached registry the bus is scanned. A cached registry is reopened
                // directly, and a scan is the fallback when that open fails.
                if (this.deviceRegistry == null)
                {
                    device = this.InitUsbDevice();
                }
                else
                {
                    Log.Write(
                        () => string.Format(LogMessages.OpeningUSBDevice + " @ Init", Engine!.SerialNumber),
                        "Engine",
                        LogLevel.Debug,
                        this);

                    if (!this.deviceRegistry.Open(out device))
                    {
                        device = this.InitUsbDevice();
                    }
                }

                this.Device = device;

                var wholeUsbDevice = this.Device as IUsbDevice;
                // Configuration 1 is selected here only on Windows; on every platform interface 0
                // is then claimed.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    wholeUsbDevice?.SetConfiguration(1);
                }

                // Claim interface on usb whole device.
                wholeUsbDevice?.ClaimInterface(0);

                // Only the command pipe is opened here. CloseDevice has already disposed the
                // measurement pipe and cleared RegisteredForMeasurement, so InitializeMeasurement
                // must run again after each Init.
                this.CommandPipe = this.Device.OpenEndpointWriter(WriteEndpointID.Ep02);
            }
            finally
            {
                this.UsbOpenLock.ExitWriteLock();
            }
        }

        public void LogDeviceStatus(LogLevel logLevel)
        {
            Log.Write(
                () => $"{nameof(Device)}: {this.Device!.DevicePath}, {nameof(this.Device.IsOpen)}: {this.Device.IsOpen}",
                "Hardware",
                logLevel,
                this);
        }

        public bool ResetDevice()
        {
            // IsReconnecting is cleared only when every step succeeds; each failure path returns
            // false with the flag still set.
            this.Engine!.IsReconnecting = true;

            // A missing or closed device is reopened by a bus scan, and this is done without
            // taking UsbOpenLock.
            if (this.Device?.IsOpen != true)
            {
                this.Device = this.InitUsbDevice();
            }

            // Sends a one-byte control transfer of 1 and then one of 0. If either transfer fails,
            // or the firmware download check for the engine's serial number fails, the reset is
            // reported as failed.
            if (this.ControlTransfer(new byte[] { 1 }) == false)
            {
                return false;
            }

            if (this.ControlTransfer(new byte[1]) == false)
            {
                return false;
            }

            if (Bode100R1Programmer.CheckFirmwareDownloadSuccessful(this.Engine.SerialNumber) == false)
            {
                return false;
            }

            this.Engine.IsReconnecting = false;

            return true;
        }

        public IBufferListener<Bode100R1Device> CreateBufferListener()
        {
            // Every call after the first returns the same instance, which is the one Dispose later
            // disposes.
            return this.bufferListener ??= new Bode100R1BufferListener();
        }

        public bool ControlTransfer(byte[] data, short? value = null)
        {
            return Bode100R1Programmer.ControlTransfer(this.Device!, data, value);
        }

        public bool InitializeMeasurement()
        {
            Log.Write(
                () => LogMessages.PerformingInitializeMeasurement,
                "Engine",
                LogLevel.Debug,
                this);

            // An existing registration is kept only while a pipe object is also present. Otherwise
            // any old pipe is disposed and write endpoint 1 is opened again.
            if (this.RegisteredForMeasurement && this.MeasurementPipe != null)
            {
                return this.RegisteredForMeasurement;
            }

            try
            {
                this.MeasurementPipe?.Dispose();

                this.MeasurementPipe = this.Device!.OpenEndpointWriter(WriteEndpointID.Ep01);

                this.RegisteredForMeasurement = this.MeasurementPipe.IsDisposed == false;
            }
            catch (Exception exp)
            {
                Log.Write(
                    () => LogMessages.FailedInitializingMeasurement,
                    "Engine",
                    LogLevel.Error,
                    this,
                    exp);

                // Failures are passed to the engine's error handler and produce a false result
                // instead of propagating.
                VnaErrorHandler.OnEngineException(this.Engine, ExceptionDispatchInfo.Capture(exp));

                this.RegisteredForMeasurement = false;
            }

            return this.RegisteredForMeasurement;
        }

        public int WriteCommand(ReadOnlySpan<byte> data, int timeout = 1000)
        {
            // Returns 0 without writing when the device or command pipe is missing; otherwise the
            // byte count comes from the locked Write extension.
            return this.Device == null || this.CommandPipe == null ? 0 : this.CommandPipe.Write(data, this.UsbOpenLock, timeout);
        }

        public int WriteMeasurement(ReadOnlySpan<byte> data, int timeout = 1000)
        {
            return this.Device == null || this.MeasurementPipe == null ? 0 : this.MeasurementPipe.Write(data, this.UsbOpenLock, timeout);
        }

        public void Close()
        {
            Log.Write(
                () => string.Format(LogMessages.ClosingUsbDevice, Engine!.SerialNumber),
                "Engine",
                LogLevel.Info,
                this);

            this.CloseDevice();
            this.MeasurementPipe = null;
            this.CommandPipe = null;

            // UsbDevice.Exit is a static library call and is not tied to this device instance.
            UsbDevice.Exit();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released.
            if (disposing == false)
            {
                return;
            }

            // The listener goes first because its Dispose calls CompleteBackgroundTask on the
            // engine, which is disposed next.
            this.bufferListener?.Dispose();

            this.Engine?.Dispose();

            this.CommandPipe?.Dispose();
            this.MeasurementPipe?.Dispose();
        }

        private void ReadEEPROM()
        {
            ReadOnlySpan<byte> buffer;
            try
            {
                buffer = Bode100R1Programmer.ReadEEPROM(this.Device!);
            }
            catch (EngineException exp)
            {
                Log.Write(
                    () => string.Format(LogMessages.DeviceError, (ErrorCode)exp.UsbErrorNumber),
                    "Engine",
                    LogLevel.Error,
                    this.Engine,
                    exp);

                // Only this one USB error number leads to a reset and a single second read. Any
                // other EngineException, or a failed reset, is rethrown after logging.
                if (exp.UsbErrorNumber == -16371)
                {
                    if (this.ResetDevice() == false)
                    {
                        Log.Write(
                            () => LogMessages.ResetDeviceFailed,
                            "Engine",
                            LogLevel.Error,
                            this.Engine);

                        throw;
                    }

                    buffer = Bode100R1Programmer.ReadEEPROM(this.Device!);
                }
                else
                {
                    throw;
                }
            }

            // An image shorter than 2048 bytes is rejected, which also ensures that the offsets
            // Open reads, up to byte 18, exist.
            if (buffer.Length < 2048)
            {
                throw new EngineNotAvailableException(Exceptions.ErrorReadingEEPROM);
            }

            this.Engine!.Flash = new(buffer.ToArray());
        }

        private UsbDevice InitUsbDevice()
        {
            UsbDevice? device = null;

            foreach (var usbRegistry in UsbDevice.AllDevices)
            {
                // With an unknown serial number, the first device with this vendor and product id
                // that opens is used. Its registry is not cached, so the next Init scans again.
                if (this.Engine!.SerialNumber == DeviceDefinitions.DeviceWithUnknownSerialNumber)
                {
                    if (usbRegistry.Vid == 5485 && usbRegistry.Pid == 61440)
                    {
                        Log.Write(
                            () => string.Format(LogMessages.OpeningUSBDevice, DeviceDefinitions.DeviceWithUnknownSerialNumber));

                        if (usbRegistry.Open(out device))
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // With a known serial number, only the device reporting that serial is opened,
                    // and its registry is cached for later Init calls.
                    if (Bode100R1Programmer.GetSerialNumberFromUsbDevice(usbRegistry) != this.Engine!.SerialNumber)
                    {
                        continue;
                    }

                    Log.Write(
                        () => string.Format(LogMessages.OpeningUSBDevice + " @ InitUsbDevice", this.Engine.SerialNumber));

                    if (usbRegistry.Open(out device))
                    {
                        this.deviceRegistry = usbRegistry;
                        break;
                    }
                }
            }

            // If no device matches, or every candidate fails to open, the engine is marked
            // inactive before the exception is thrown.
            if (device == null)
            {
                this.Engine!.IsActive = false;
                throw new EngineNotAvailableException(Exceptions.CantOpenDevice);
            }

            return device;
        }

        private bool CloseDevice()
        {
            // The pipes and the measurement flag are reset even when there is no device, so
            // InitializeMeasurement is always needed again afterwards.
            this.RegisteredForMeasurement = false;
            this.MeasurementPipe?.Dispose();
            this.CommandPipe?.Dispose();

            if (this.Device == null)
            {
                return false;
            }

            this.UsbOpenLock.EnterWriteLock();
            try
            {
                if (this.Device is IUsbDevice wholeUsbDevice)
                {
                    // Release interface #0.
                    wholeUsbDevice.ReleaseInterface(0);
                }

                this.Device.Close();
                return true;
            }
            finally
            {
                this.UsbOpenLock.ExitWriteLock();
            }
        }
    }
}
