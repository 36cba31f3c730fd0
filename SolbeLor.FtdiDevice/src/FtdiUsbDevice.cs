using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Logging;
using static System.String;

using SolbeLor.FtdiDevice.FtdiWin;

namespace SolbeLor.FtdiDevice;

internal abstract class FtdiUsbDevice<TDevice> : IDevice<TDevice>
    where TDevice : FtdiUsbDevice<TDevice>, new()
{
    public abstract DeviceType DeviceType { get; }
    public abstract uint ProductId { get; }

    public uint VendorId => 5485;

    internal IFtdiDevice FtdiDevice { get; set; }

    protected IEngine<TDevice> Engine { get; set; }

    /// <summary>
    ///     Enumerates the VNA devices for the product ID defined.
    /// </summary>
    /// <returns>Dictionary of serial numbers and their device information</returns>
    public Dictionary<string, DeviceInformation> EnumerateDevices()
    {
        using IFtdiDevice ftdi = GetIFdtiDevice();
        // The device type passed to the driver depends only on whether TDevice is
        // FRAnalyzerDevice; every other device type is enumerated as a VNA.
        return ftdi.EnumerateDevices(ProductId,
            typeof(TDevice) == typeof(FRAnalyzerDevice) ? DeviceType.FrAnalyzer : DeviceType.Vna);
    }

    /// <summary>
    ///     Opens the engine
    /// </summary>
    /// <param name="engine"></param>
    /// <exception cref="EngineNotAvailableException"></exception>
    public virtual void Open(IEngine<TDevice> engine)
    {
        Engine = engine;

        Log.Write(() => string.Format(LogMessages.OpeningUSBDevice, Engine.SerialNumber), LogCategory.Engine);

        // Generic test devices have no physical USB port, so no FTDI handle is opened and
        // FtdiDevice keeps its previous value, which may be null.
        if(Engine.SerialNumber.Contains(CommonDefinitions.GenericTestDeviceSerialNumber)) return;

        // Try to use serial number to open engine's USB device.
        FT_STATUS ftdiStatus = OpenUsbDevice();
        if (ftdiStatus != FT_STATUS.FT_OK)
            throw new EngineNotAvailableException(ftdiStatus.ToDeviceStatus().ToString());
    }

    /// <summary>
    ///     Initializes the VNA
    /// </summary>
    /// <param name="serialNumber"></param>
    public void Init(string serialNumber = null)
    {
        // Dispose runs before Open so that the old handle is released before the serial number is
        // claimed again.
        FtdiDevice?.Dispose();
        Open(Engine);
    }

    /// <summary>
    ///     Logs debug messages related to FTDI USB device communication settings.
    /// </summary>
    public void LogDeviceStatus(LogLevel logLevel)
    {
        Log.Write(() =>
        {
            uint ftdiLibraryVersion = 0;
            FT_STATUS ftdiLibraryStatus = FtdiDevice.GetLibraryVersion(ref ftdiLibraryVersion);
            return $"{nameof(FtdiDevice)}: {ftdiLibraryVersion} ({ftdiLibraryStatus})";
        }, LogCategory.Hardware, logLevel);
    }

    public bool ResetDevice()
    {
        try
        {
            Log.Write(() => LogMessages.ResettingDevice, LogCategory.Engine);
            // IsReconnecting stays true for the whole reset and is cleared in the finally block,
            // so it is reset on success, failure and exception alike.
            Engine.IsReconnecting = true;

            FT_STATUS ftdiStatus = OpenUsbDeviceWithReset();
            if (ftdiStatus != FT_STATUS.FT_OK) return false;

            // A reopened port alone does not count as recovered; the reset succeeds only when the
            // firmware reports Ready.
            return Engine.EngineCommands.CheckFirmwareDownload() == FirmwareErrorCode.Ready;
        }
        catch (Exception e)
        {
            Log.Write(() => LogMessages.ResettingDeviceFailed, LogCategory.Engine, LogLevel.Error, exception: e);
            return false;
        }
        finally
        {
            Engine.IsReconnecting = false;
            Log.Write(() => LogMessages.ResetDeviceFinished, LogCategory.Engine);
        }
    }


    public IBufferListener<TDevice> CreateBufferListener()
    {
        return new FtdiBufferListener<TDevice>();
    }

    public int WriteCommand(ReadOnlySpan<byte> data)
    {
        uint bytesWritten = 0;

        FT_STATUS ftdiStatus = FtdiDevice.Write(data, data.Length, ref bytesWritten);

        if (ftdiStatus != FT_STATUS.FT_OK)
            Log.Write(() => string.Format(LogMessages.FailedSendingData, ftdiStatus), LogCategory.Engine, LogLevel.Error);
            
        // A failed write reports 0 bytes written even if the driver counted some, so callers treat
        // it as nothing sent.
        return ftdiStatus != FT_STATUS.FT_OK ? 0 : (int)bytesWritten;
    }

    public int WriteMeasurement(ReadOnlySpan<byte> data)
    {
        return WriteCommand(data);
    }

    public int ReadMeasurement(Span<byte> buffer, int length)
    {
        uint valueToRead = 0, valueRead = 0;
        FT_STATUS ftdiStatus = FtdiDevice.Read(buffer, (uint)length, ref valueToRead);
        if (ftdiStatus == FT_STATUS.FT_OK && valueToRead > 0)
        {
            // The first read may return only part of the requested length, so keep reading into
            // the unfilled tail until the buffer holds length bytes or cancellation is requested.
            while (valueToRead < length && !Engine.CancellationToken.IsCancellationRequested)
            {
                valueRead = 0;
                long remainingSize = length - valueToRead;
                Span<byte> remainingBuffer = buffer.Slice((int)valueToRead);
                ftdiStatus = FtdiDevice.Read(remainingBuffer, (uint)remainingSize, ref valueRead);
                if (ftdiStatus != FT_STATUS.FT_OK)
                    throw new EngineException(Engine.SerialNumber, (int)EngineCodes.USBReadFailed,
                        string.Format(Exceptions.UsbReadException, ftdiStatus));

                valueToRead += valueRead;
            }

            // A cancelled read reports 0 bytes even if part of the buffer was filled, so callers
            // never see a partial measurement as complete.
            if (Engine.CancellationToken.IsCancellationRequested)
                return 0;
            else
                return (int)valueToRead;
        }
        else if (ftdiStatus == FT_STATUS.FT_OK)
            return 0;
        else
            throw new EngineException(Engine.SerialNumber, (int)EngineCodes.USBReadFailed,
                string.Format(Exceptions.UsbReadException, ftdiStatus));
    }

    public void Close()
    {
        Log.Write(() => string.Format(LogMessages.ClosingUsbDevice, Engine.SerialNumber), LogCategory.Engine);
        FtdiDevice?.Close();
    }

    /// <summary>
    ///     Gets the correct FtdiDevice interface depending on the using OS.
    /// </summary>
    protected virtual IFtdiDevice GetIFdtiDevice()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? new FtdiWin.FtdiWin() : new FtdiLinux();
    }

    /// <summary>
    ///     Opens the USB device to be used by the Engine class, specifically the actual physical USB device.
    ///     This function uses the serial number to claim the USB device and then queries its device information.
    /// </summary>
    /// <returns>FT_STATUS</returns>
    private FT_STATUS OpenUsbDevice()
    {
        // Any previous handle is released before a new one is created, so reopening after a reset
        // does not leak the old handle.
        FtdiDevice?.Dispose();

        // Create FtdiDevice of type FtdiLinux or FtdiWin depending of the using operating system.
        FtdiDevice = GetIFdtiDevice();

        // Calling this function opens the device with the specified #Serial and #ProductId parameters.
        FT_STATUS ftdiStatus = FtdiDevice.OpenBySerialNumber(Engine.SerialNumber, Engine.Device.ProductId);
        if (ftdiStatus != FT_STATUS.FT_OK) return ftdiStatus;

        // An OK status from OpenBySerialNumber is not trusted alone; the handle must also report
        // itself open.
        if (!FtdiDevice.IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;

        ulong deviceType = 0;
        ulong eepromSize = 0;
        return FtdiDevice.GetDeviceInfo(ref deviceType, ref eepromSize, out _, out _);
    }

    private FT_STATUS OpenUsbDeviceWithReset()
    {
        // Cycling the port drops the USB connection, so the current handle cannot be reused and
        // the device must be opened again once it re-enumerates.
        FT_STATUS ftdiStatus = FtdiDevice.CyclePort();

        if (ftdiStatus != FT_STATUS.FT_OK)
            return ftdiStatus;

        TimeSpan openDeviceTimeout = TimeSpan.FromMilliseconds(CommonDefinitions.ResetDeviceTimeout);
        int sleepMs = CommonDefinitions.HardwareTimeout;

        Stopwatch watch = Stopwatch.StartNew();
        FT_STATUS openStatus = FT_STATUS.FT_OTHER_ERROR;
        // Retry the open until ResetDeviceTimeout elapses; the last open status is returned so the
        // caller sees why the final attempt failed.
        while (watch.Elapsed < openDeviceTimeout)
        {
            // Sleep a short time to allow the device to power up.
            Thread.Sleep(sleepMs);

            // Re-open the device.
            openStatus = OpenUsbDevice();
            if (openStatus == FT_STATUS.FT_OK)
                return openStatus;
        }
        return openStatus;
    }
}
