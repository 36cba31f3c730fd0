/*
 * Wraps the native libftd2xx shared library through P/Invoke so the program can find, open and
 * drive USB serial devices. Each device lookup first limits the driver to vendor ID 0x156D and the
 * caller's product ID with FT_SetVIDPID, then builds the driver's device info list.
 * EnumerateDevices and OpenBySerialNumber both reach that list through GetNumberOfDevices and
 * GetDeviceList. OpenBySerialNumber stores the native handle in ftdiHandle, and the per-device
 * methods such as Read, Write and the setters pass that field to their native calls, so they need
 * a successful open first. Close clears the handle only on success, and Dispose closes a handle
 * that is still open.
 */
using Microsoft.Win32.SafeHandles;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using SolbeLor.FtdiDevice.FtdiWin;

namespace SolbeLor.FtdiDevice;

[ExcludeFromCodeCoverage]
internal class FtdiLinux : IFtdiDevice
{
    #region Constants

    /// <summary>
    /// Flags for FT_ListDevices; GetDeviceInfo ORs FT_LIST_BY_INDEX with a field selector so the
    /// first argument is read as a device index.
    /// </summary>
    private const uint FT_LIST_NUMBER_ONLY = 0x80000000;
    private const uint FT_LIST_BY_INDEX = 0x40000000;
    private const uint FT_LIST_ALL = 0x20000000;

    /// <summary>
    /// Open flags for FT_OpenEx; the values 1 and 2 also act as the field selector (serial number,
    /// description) passed to GetDeviceInfo.
    /// </summary>
    private const uint FT_OPEN_BY_SERIAL_NUMBER = 1;
    private const uint FT_OPEN_BY_DESCRIPTION = 2;
    private const uint FT_OPEN_BY_LOCATION = 4;

    #endregion

    #region Handle

    /// <summary>
    /// Native handle from FT_OpenEx or FT_Open. Zero means nothing is open, and IsOpen and Dispose
    /// both depend on that.
    /// </summary>
    private nint ftdiHandle = IntPtr.Zero;

    /// <summary>
    /// Dispose(false) skips the disposing branch, so finalization makes no native call.
    /// </summary>
    ~FtdiLinux()
    {
        // Do not change this code. Put cleanup code in Dispose(disposing) method
        Dispose(false);
    }

    public bool IsOpen => ftdiHandle != IntPtr.Zero;

    #endregion

    #region DLL Imports

    /// <summary>
    /// Both overloads bind the same native entry point. The uint form lets GetDeviceInfo pass a
    /// device index as the first argument when FT_LIST_BY_INDEX is set.
    /// </summary>
    [DllImport("libftd2xx.so", EntryPoint = "FT_ListDevices")]
    internal static extern unsafe FT_STATUS FT_ListDevices(void* pvArg1, void* pvArg2, uint dwFlags);
    [DllImport("libftd2xx.so", EntryPoint = "FT_ListDevices")]
    internal static extern unsafe FT_STATUS FT_ListDevices(uint pvArg1, void* pvArg2, uint dwFlags);
    [DllImport("libftd2xx.so", EntryPoint = "FT_GetLibraryVersion")]
    internal static extern int FT_GetLibraryVersion(ref uint libraryVersion);
    [DllImport("libftd2xx.so", EntryPoint = "FT_SetVIDPID")]
    internal static extern int FT_SetVIDPID(uint vid, uint pid);
    [DllImport("libftd2xx.so", EntryPoint = "FT_GetVIDPID")]
    internal static extern int FT_GetVIDPID(ref uint vid, ref uint pid);
    [DllImport("libftd2xx.so", EntryPoint = "FT_CreateDeviceInfoList")]
    internal static extern int FT_CreateDeviceInfoList(ref uint deviceCount);
    /// <summary>
    /// Writes NUL-terminated text into the caller's serial and description arrays; GetDeviceList
    /// passes 16- and 64-byte buffers for these.
    /// </summary>
    [DllImport("libftd2xx.so", EntryPoint = "FT_GetDeviceInfoDetail")]
    internal static extern int FT_GetDeviceInfoDetail(uint index, ref uint flags, ref FT_DEVICE type, ref uint id,
        ref uint locId, byte[] serialNumber, byte[] description, ref nint ftdiHandle);
    [DllImport("libftd2xx.so", EntryPoint = "FT_Open")]
    internal static extern int FT_Open(int iport, ref nint ftdiHandle);
    [DllImport("libftd2xx.so", EntryPoint = "FT_OpenEx", CharSet = CharSet.Unicode)]
    internal static extern int FT_OpenEx(string serial, uint flags, ref nint ftdiHandle);
    [DllImport("libftd2xx.so", EntryPoint = "FT_Close")]
    internal static extern int FT_Close(nint ftdiHandle);
    [DllImport("libftd2xx.so", EntryPoint = "FT_GetDeviceInfo")]
    internal static extern int FT_GetDeviceInfo(nint ftdiHandle, ref ulong pftType, ref ulong lpdwID, byte[] serialNumber,
        byte[] description);
    [DllImport("libftd2xx.so", EntryPoint = "FT_SetBitMode")]
    internal static extern int FT_SetBitMode(nint ftdiHandle, byte mask, byte bitMode);
    [DllImport("libftd2xx.so", EntryPoint = "FT_SetEventNotification")]
    internal static extern FT_STATUS FT_SetEventNotification(nint ftdiHandle, uint eventMask,
        SafeWaitHandle? eventHandle);
    [DllImport("libftd2xx.so", EntryPoint = "FT_GetBitMode")]
    internal static extern int FT_GetBitMode(nint ftdiHandle, ref byte bitMode);
    [DllImport("libftd2xx.so", EntryPoint = "FT_GetLatencyTimer")]
    internal static extern int FT_GetLatencyTimer(nint ftdiHandle, ref byte latencyTimer);
    [DllImport("libftd2xx.so", EntryPoint = "FT_SetLatencyTimer")]
    internal static extern int FT_SetLatencyTimer(nint ftdiHandle, byte latencyTimer);
    [DllImport("libftd2xx.so", EntryPoint = "FT_SetBaudRate")]
    internal static extern int FT_SetBaudRate(nint ftdiHandle, uint baudRate);
    /// <summary>
    /// Write and Read take raw pointers so a caller's span can be pinned with fixed rather than
    /// copied into an array.
    /// </summary>
    [DllImport("libftd2xx.so", EntryPoint = "FT_Write")]
    internal static extern unsafe int FT_Write(nint ftdiHandle, byte* dataBuffer, uint bytesToWrite,
        ref uint bytesWritten);
    [DllImport("libftd2xx.so", EntryPoint = "FT_StopInTask")]
    internal static extern int FT_StopInTask(nint ftdiHandle);
    [DllImport("libftd2xx.so", EntryPoint = "FT_RestartInTask")]
    internal static extern int FT_RestartInTask(nint ftdiHandle);
    [DllImport("libftd2xx.so", EntryPoint = "FT_Purge")]
    internal static extern int FT_Purge(nint ftdiHandle, uint purgeMask);
    [DllImport("libftd2xx.so", EntryPoint = "FT_GetQueueStatus")]
    internal static extern int FT_GetQueueStatus(nint ftdiHandle, ref uint rxQueue);
    /// <summary>
    /// Returns the receive queue, transmit queue and event status together; GetRxBytesWaiting and
    /// GetTxBytesWaiting each keep one value and discard the rest.
    /// </summary>
    [DllImport("libftd2xx.so", EntryPoint = "FT_GetStatus")]
    internal static extern int FT_GetStatus(nint ftdiHandle, ref uint rxQueue, ref uint txQueue, ref uint eventStatus);
    [DllImport("libftd2xx.so", EntryPoint = "FT_SetUSBParameters")]
    internal static extern int FT_SetUSBParameters(nint ftdiHandle, uint inTransferSize, uint outTransferSize);
    [DllImport("libftd2xx.so", EntryPoint = "FT_Read")]
    internal static extern unsafe int FT_Read(nint ftdiHandle, byte* dataBuffer, uint numBytesToRead,
        ref uint numBytesRead);
    [DllImport("libftd2xx.so", EntryPoint = "FT_SetFlowControl")]
    internal static extern int FT_SetFlowControl(nint ftdiHandle, ushort flowControl, byte signallingXon,
        byte signallingXoff);
    [DllImport("libftd2xx.so", EntryPoint = "FT_SetDataCharacteristics")]
    internal static extern int FT_SetDataCharacteristics(nint ftdiHandle, byte wordLength, byte stopBits, byte parity);
    [DllImport("libftd2xx.so", EntryPoint = "FT_SetTimeouts")]
    internal static extern int FT_SetTimeouts(nint ftdiHandle, uint readTimeout, uint writeTimeout);

    #endregion

    #region Methods

    /// <summary>
    /// Returns matching devices keyed by serial number. If FT_SetVIDPID fails, the empty map comes
    /// back without logging. Devices whose serial is still blank after the fallback lookup are left
    /// out, and a repeated serial replaces the earlier entry.
    /// </summary>
    public Dictionary<string, DeviceInformation>? EnumerateDevices(uint productId, DeviceType deviceType)
    {
        Dictionary<string, DeviceInformation> connectedDevices = new();

        // Restricts the driver's search to this vendor and product pair before anything is
        // counted.
        FT_STATUS ftdiStatus = (FT_STATUS)FT_SetVIDPID(0x156D, productId);
        if (ftdiStatus != FT_STATUS.FT_OK)
        {
            return connectedDevices;
        }

        var romanDeviceCount = 0u;

        ftdiStatus = GetNumberOfDevices(ref romanDeviceCount, productId);

        if (ftdiStatus == FT_STATUS.FT_OK && romanDeviceCount > 0)
        {
            // Sized from the first count. GetDeviceList counts again and throws FT_EXCEPTION if
            // more devices appear than this array holds.
            var deviceList = new FT_DEVICE_INFO_NODE[romanDeviceCount];

            ftdiStatus = GetDeviceList(deviceList, productId);
            if (ftdiStatus != FT_STATUS.FT_OK)
            {
                Log.Write(() => string.Format(LogMessages.FailedToGetNumberOfDevices, ftdiStatus), LogConstants.Engine,
                    LogLevel.Error);
            }

            for (var i = 0; i < romanDeviceCount; i++)
            {
                Log.Write(
                    () => $"{nameof(GetDeviceList)} -> {deviceList[i].SerialNumber} | {deviceList[i].Description} " +
                          $"| {deviceList[i].Flags} | {deviceList[i].ID} | {deviceList[i].LocId} " +
                          $"| {deviceList[i].Type} | {deviceList[i].ftHandle}",
                    LogConstants.Engine, LogLevel.Debug);
                // Copy of this iteration's index, so the DeviceFound lambda captures a value that
                // later increments of i cannot change.
                var iterator = i;
                var serialNumber = deviceList[i].SerialNumber;
                var description = deviceList[i].Description;
                var deviceId = deviceList[i].ID;
                // A blank serial or description in the detail list is re-read by index through
                // FT_ListDevices; mode 1 selects the serial number and mode 2 the description.
                if (string.IsNullOrWhiteSpace(serialNumber))
                {
                    ftdiStatus = GetDeviceInfo(i, 1u, ref serialNumber);
                }

                if (string.IsNullOrWhiteSpace(description))
                {
                    ftdiStatus = GetDeviceInfo(i, 2u, ref description);
                }

                Log.Write(
                    () => string.Format(LogMessages.DeviceFound, iterator, serialNumber, deviceId, description),
                    LogConstants.Engine, LogLevel.Debug);

                // ID holds the vendor in its upper 16 bits and the product in its lower 16. For
                // example, 0x156D0042 gives vendorId 0x156D and pid 0x0042.
                var vendorId = deviceList[i].ID >> 16;
                var pid = deviceList[i].ID & 0xFFFF;

                // Keeps only entries that match both IDs, on top of the FT_SetVIDPID filter
                // applied above.
                if (vendorId == 0x156D && pid == productId)
                {
                    if (!string.IsNullOrWhiteSpace(serialNumber))
                    {
                        // The version and the last two arguments are the same fixed values for
                        // every device found here.
                        var deviceInformation = new DeviceInformation(serialNumber, description, deviceType,
                            DeviceConnectionType.Usb,
                            vendorId, pid, new Version("1.0"), null, "-");
                        // Indexer assignment, so a second device with the same serial overwrites
                        // the first instead of throwing.
                        connectedDevices[serialNumber] = deviceInformation;
                    }
                }
            }
        }
        else if (ftdiStatus != FT_STATUS.FT_OK)
        {
            // Reached only when counting failed. A zero count with FT_OK produces no log here and
            // returns the empty map.
            Log.Write(() => string.Format(LogMessages.FailedToGetNumberOfDevices, ftdiStatus), LogConstants.Engine,
                LogLevel.Error);
        }

        Log.Write(() => string.Format(LogMessages.FtdiDevicesWithIdFound, connectedDevices.Count, productId),
            LogConstants.Engine, LogLevel.Debug);
        return connectedDevices;
    }

    /// <summary>
    /// Reads one text field for the device at index into info. On success info is replaced; on
    /// failure info keeps its old value and the status is logged and returned.
    /// </summary>
    private static unsafe FT_STATUS GetDeviceInfo(int index, uint mode, ref string info)
    {
        var ftdiStatus = FT_STATUS.FT_OK;
        // The array is pinned so the native call writes straight into it; 64 bytes is the same
        // size GetDeviceList uses for descriptions.
        var buffer = new byte[64];

        fixed (byte* h = buffer)
        {
            ftdiStatus = (FT_STATUS)FT_ListDevices((uint)index, h, (FT_LIST_BY_INDEX) | mode);
            if (ftdiStatus == FT_STATUS.FT_OK)
            {
                // The whole buffer is decoded, then cut at the first NUL. Bytes 'A', 'B', 0, ...
                // give "AB"; a buffer with no NUL keeps all 64 characters.
                info = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
                if (info.Contains("\0"))
                {
                    info = info.Substring(0, info.IndexOf('\0'));
                }
            }
            else
            {
                Log.Write(() => string.Format(LogMessages.FailedToGetNumberOfDevices, ftdiStatus), LogConstants.Engine,
                    LogLevel.Error);
            }
        }

        return ftdiStatus;
    }

    public FT_STATUS GetLibraryVersion(ref uint libraryVersion)
    {
        return (FT_STATUS)FT_GetLibraryVersion(ref libraryVersion);
    }

    /// <summary>
    /// FT_CreateDeviceInfoList both counts the matching devices and builds the driver-side list
    /// that FT_GetDeviceInfoDetail indexes. It therefore runs after FT_SetVIDPID and before any
    /// detail query.
    /// </summary>
    public FT_STATUS GetNumberOfDevices(ref uint deviceCount, uint productId)
    {
        var ftdiStatus = (FT_STATUS)FT_SetVIDPID(0x156D, productId);
        if (ftdiStatus != FT_STATUS.FT_OK)
        {
            return ftdiStatus;
        }

        return (FT_STATUS)FT_CreateDeviceInfoList(ref deviceCount);
    }

    /// <summary>
    /// Fills the caller's array in place from a fresh count and returns the first failing status.
    /// On a failure partway through, entries after the failing one are left as they were.
    /// </summary>
    public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] deviceList, uint productId)
    {
        var romanDeviceCount = 0u;

        var ftdiStatus = GetNumberOfDevices(ref romanDeviceCount, productId);

        if (ftdiStatus != FT_STATUS.FT_OK)
        {
            return ftdiStatus;
        }

        // Both buffers are reused for every entry; each native call overwrites them, and the NUL
        // trimming below drops leftover bytes from earlier entries.
        var serialNumberBuffer = new byte[16];
        var descriptionBuffer = new byte[64];

        // With zero devices nothing is written and the FT_OK from counting is returned.
        if (romanDeviceCount > 0)
        {
            if (deviceList.Length < romanDeviceCount)
            {
                // Thrown when the caller's array is shorter than the current count, for example a
                // 2-element array when 3 devices are now attached.
                throw new FT_EXCEPTION("The supplied buffer is not big enough.");
            }

            for (uint i = 0; i < romanDeviceCount; i++)
            {
                deviceList[i] = new FT_DEVICE_INFO_NODE();
                ftdiStatus = (FT_STATUS)FT_GetDeviceInfoDetail(i, ref deviceList[i].Flags, ref deviceList[i].Type,
                    ref deviceList[i].ID, ref deviceList[i].LocId, serialNumberBuffer, descriptionBuffer,
                    ref deviceList[i].ftHandle);
                if (ftdiStatus != FT_STATUS.FT_OK)
                {
                    return ftdiStatus;
                }

                // Decoded as ASCII and cut at the first NUL, the same way GetDeviceInfo trims its
                // buffer.
                deviceList[i].SerialNumber = Encoding.ASCII.GetString(serialNumberBuffer);
                deviceList[i].Description = Encoding.ASCII.GetString(descriptionBuffer);

                if (deviceList[i].SerialNumber.Contains('\0'))
                {
                    deviceList[i].SerialNumber =
                        deviceList[i].SerialNumber.Substring(0, deviceList[i].SerialNumber.IndexOf('\0'));
                }

                if (deviceList[i].Description.Contains('\0'))
                {
                    deviceList[i].Description =
                        deviceList[i].Description.Substring(0, deviceList[i].Description.IndexOf('\0'));
                }
            }
        }

        return ftdiStatus;
    }

    /// <summary>
    /// Opens by serial through FT_OpenEx. When the driver reports FT_DEVICE_NOT_FOUND, it scans the
    /// device list and opens the matching index with FT_Open. A successful open is then set to 8
    /// data bits, 1 stop bit, no parity, no flow control and 9600 baud. The first failing step's
    /// status is returned, and ftdiHandle keeps the opened handle even when a configuration step
    /// fails.
    /// </summary>
    public FT_STATUS OpenBySerialNumber(string serialNumber, uint productId)
    {
        var ftdiStatus = (FT_STATUS)FT_SetVIDPID(0x156D, productId);
        if (ftdiStatus != FT_STATUS.FT_OK)
        {
            return ftdiStatus;
        }

        ftdiStatus = (FT_STATUS)FT_OpenEx(serialNumber, FT_OPEN_BY_SERIAL_NUMBER, ref ftdiHandle);

        // Only a not-found result triggers the index scan; any other FT_OpenEx error goes straight
        // to the error log below.
        if (ftdiStatus == FT_STATUS.FT_DEVICE_NOT_FOUND)
        {
            Log.Write(() => $"{nameof(FT_OpenEx)}: {ftdiStatus} @ {serialNumber}", LogConstants.Engine, LogLevel.Debug);
            var romanDeviceCount = 0u;
            var status = GetNumberOfDevices(ref romanDeviceCount, productId);
            if (status == FT_STATUS.FT_OK && romanDeviceCount > 0)
            {
                var deviceList = new FT_DEVICE_INFO_NODE[romanDeviceCount];
                status = GetDeviceList(deviceList, productId);
                if (status == FT_STATUS.FT_OK)
                {
                    for (var i = 0; i < romanDeviceCount; i++)
                    {
                        Log.Write(
                            () => $"{nameof(FT_Open)} -> {deviceList[i].SerialNumber} | {deviceList[i].Description} " +
                                  $"| {deviceList[i].Flags} | {deviceList[i].ID} | {deviceList[i].LocId} | {deviceList[i].ID} " +
                                  $"| {deviceList[i].Type} | {deviceList[i].ftHandle}",
                            LogConstants.Engine, LogLevel.Debug);

                        // Blank serials are re-read by index, and the comparison runs only while
                        // status is FT_OK.
                        if (string.IsNullOrWhiteSpace(deviceList[i].SerialNumber))
                        {
                            status = GetDeviceInfo(i, 1u, ref deviceList[i].SerialNumber);
                        }

                        if (status == FT_STATUS.FT_OK)
                        {
                            // Exact, case-sensitive comparison. The first match is opened and the
                            // scan stops; if nothing matches, ftdiStatus stays
                            // FT_DEVICE_NOT_FOUND.
                            if (deviceList[i].SerialNumber.Equals(serialNumber))
                            {
                                ftdiStatus = (FT_STATUS)FT_Open(i, ref ftdiHandle);
                                Log.Write(() => $"{nameof(FT_Open)}: {ftdiStatus} @ {i}", LogConstants.Engine,
                                    LogLevel.Debug);
                                break;
                            }
                        }
                    }
                }
            }
        }

        // A failed open of either kind returns here, before any configuration call uses the
        // handle.
        if (ftdiStatus != FT_STATUS.FT_OK)
        {
            Log.Write(() => $"{nameof(FT_OpenEx)}: {ftdiStatus} @ {serialNumber}", LogConstants.Engine,
                LogLevel.Error);
            return ftdiStatus;
        }

        var wordLength = (byte)FT_DATA_BITS.FT_BITS_8;
        var stopBits = (byte)FT_STOP_BITS.FT_STOP_BITS_1;
        var parity = (byte)FT_PARITY.FT_PARITY_NONE;

        ftdiStatus = (FT_STATUS)FT_SetDataCharacteristics(ftdiHandle, wordLength, stopBits, parity);
        if (ftdiStatus != FT_STATUS.FT_OK)
        {
            return ftdiStatus;
        }

        FT_FLOW_CONTROL flowControl = FT_FLOW_CONTROL.FT_FLOW_NONE;
        // 0x11 and 0x13 are the standard ASCII XON and XOFF characters; they only take effect
        // under XON/XOFF flow control, not with FT_FLOW_NONE.
        var xon = (byte)0x11;
        var xoff = (byte)0x13;
        ftdiStatus = (FT_STATUS)FT_SetFlowControl(ftdiHandle, (ushort)flowControl, xon, xoff);
        if (ftdiStatus != FT_STATUS.FT_OK)
        {
            return ftdiStatus;
        }

        uint baudRate = 9600;
        ftdiStatus = (FT_STATUS)FT_SetBaudRate(ftdiHandle, baudRate);
        if (ftdiStatus != FT_STATUS.FT_OK)
        {
            return ftdiStatus;
        }

        return FT_STATUS.FT_OK;
    }

    /// <summary>
    /// The handle is cleared only on FT_OK. After a failed close IsOpen stays true, so a later
    /// Close or Dispose tries again.
    /// </summary>
    public FT_STATUS Close()
    {
        var ftdiStatus = (FT_STATUS)FT_Close(ftdiHandle);
        if (ftdiStatus == FT_STATUS.FT_OK)
        {
            ftdiHandle = IntPtr.Zero;
        }

        return ftdiStatus;
    }

    /// <summary>
    /// Queries the open device. Unlike the list helpers, both strings are decoded from the full
    /// buffers without cutting at the first NUL, so they carry any trailing NUL characters.
    /// </summary>
    public FT_STATUS GetDeviceInfo(ref ulong type, ref ulong id, out string serialNumber, out string description)
    {
        var serialBuffer = new byte[16];
        var descriptionBuffer = new byte[64];

        var ftdiStatus = (FT_STATUS)FT_GetDeviceInfo(ftdiHandle, ref type, ref id, serialBuffer, descriptionBuffer);
        serialNumber = Encoding.ASCII.GetString(serialBuffer);
        description = Encoding.ASCII.GetString(descriptionBuffer);
        return ftdiStatus;
    }

    public FT_STATUS SetBitMode(byte mask, byte bitMode)
    {
        // A plain numeric comparison against FT_BIT_MODE_SYNC_BB: any larger value throws
        // FT_EXCEPTION before the device is touched, and any value up to it is passed through.
        if (bitMode > (byte)FT_BIT_MODES.FT_BIT_MODE_SYNC_BB)
        {
            throw new FT_EXCEPTION("The requested bit mode is not valid for the current device.");
        }

        return (FT_STATUS)FT_SetBitMode(ftdiHandle, mask, bitMode);
    }

    public FT_STATUS SetEventNotification(uint eventMask, EventWaitHandle eventHandle)
    {
        throw new NotSupportedException();
    }

    public FT_STATUS GetPinStates(ref byte bitMode)
    {
        return (FT_STATUS)FT_GetBitMode(ftdiHandle, ref bitMode);
    }

    public FT_STATUS GetLatency(ref byte latencyTime)
    {
        return (FT_STATUS)FT_GetLatencyTimer(ftdiHandle, ref latencyTime);
    }

    public FT_STATUS SetLatency(byte latencyTime)
    {
        return (FT_STATUS)FT_SetLatencyTimer(ftdiHandle, latencyTime);
    }

    public FT_STATUS SetBaudRate(uint baudRate)
    {
        return (FT_STATUS)FT_SetBaudRate(ftdiHandle, baudRate);
    }

    public unsafe FT_STATUS Write(ReadOnlySpan<byte> dataBuffer, uint bytesToWrite, ref uint bytesWritten)
    {
        // Pins the span's first element only for the duration of the native call, so the driver
        // reads directly from the caller's memory.
        fixed (byte* handler = &MemoryMarshal.GetReference(dataBuffer))
        {
            return (FT_STATUS)FT_Write(ftdiHandle, handler, bytesToWrite, ref bytesWritten);
        }
    }

    public FT_STATUS Write(ReadOnlySpan<byte> dataBuffer, int bytesToWrite, ref uint bytesWritten)
    {
        // Casting a negative count to uint wraps it; for example, -1 becomes 4294967295.
        return Write(dataBuffer, (uint)bytesToWrite, ref bytesWritten);
    }

    public FT_STATUS StopInTask()
    {
        return (FT_STATUS)FT_StopInTask(ftdiHandle);
    }

    public FT_STATUS RestartInTask()
    {
        return (FT_STATUS)FT_RestartInTask(ftdiHandle);
    }

    public FT_STATUS Purge(uint purgeMask)
    {
        return (FT_STATUS)FT_Purge(ftdiHandle, purgeMask);
    }

    public FT_STATUS GetRxBytesWaiting(ref uint rxQueue)
    {
        // Receive the transmit queue and event status, which this method discards.
        uint status = 0;
        uint events = 0;
        return (FT_STATUS)FT_GetStatus(ftdiHandle, ref rxQueue, ref status, ref events);
    }

    public FT_STATUS GetTxBytesWaiting(ref uint txQueue)
    {
        uint rx = 0;
        uint events = 0;
        return (FT_STATUS)FT_GetStatus(ftdiHandle, ref rx, ref txQueue, ref events);
    }

    public FT_STATUS InTransferSize(uint transferSize)
    {
        // Applies the one value to both the IN and OUT USB transfer sizes.
        uint outTransferSize = transferSize;
        return (FT_STATUS)FT_SetUSBParameters(ftdiHandle, transferSize, outTransferSize);
    }

    public unsafe FT_STATUS Read(Span<byte> dataBuffer, uint numBytesToRead, ref uint numBytesRead)
    {
        // Clamps the request to the span length, so the driver is never asked for more bytes than
        // the span holds. Asking for 512 bytes into a 256-byte span reads at most 256.
        if (dataBuffer.Length < numBytesToRead)
        {
            numBytesToRead = (uint)dataBuffer.Length;
        }

        fixed (byte* handler = &MemoryMarshal.GetReference(dataBuffer))
        {
            return (FT_STATUS)FT_Read(ftdiHandle, handler, numBytesToRead, ref numBytesRead);
        }
    }

    public FT_STATUS SetFlowControl(ushort flowControl, byte signallingXon, byte signallingXoff)
    {
        return (FT_STATUS)FT_SetFlowControl(ftdiHandle, flowControl, signallingXon, signallingXoff);
    }

    /// <summary>
    /// Shares its name with the extern; the call inside binds to the extern because it passes the
    /// extra handle argument.
    /// </summary>
    public FT_STATUS FT_SetDataCharacteristics(byte wordLength, byte stopBits, byte parity)
    {
        return (FT_STATUS)FT_SetDataCharacteristics(ftdiHandle, wordLength, stopBits, parity);
    }

    public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
    {
        return (FT_STATUS)FT_SetTimeouts(ftdiHandle, readTimeout, writeTimeout);
    }

    public FT_STATUS CyclePort()
    {
        return FT_STATUS.FT_OK;
    }

    #endregion

    #region IDispose

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in Dispose(disposing) method
        Dispose(true);
        // Cleanup has already run, so the finalizer is not needed.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the disposing path closes the handle, and the status returned by Close is ignored here.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (ftdiHandle != IntPtr.Zero)
            {
                Close();
            }
        }
    }

    #endregion
}
