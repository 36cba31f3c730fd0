/*
 * Declares the operations a device backend offers: counting and listing devices for a product ID,
 * opening one by serial number, configuring it, moving bytes and closing it. Each operation
 * reports its outcome as an FT_STATUS and hands its results back through ref or out parameters.
 * The device is disposable, and IsOpen tells whether one is currently held.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SolbeLor.BaseCommon;
using SolbeLor.Tools.Common.Devices;

using SolbeLor.FtdiDevice.FtdiWin;

namespace SolbeLor.FtdiDevice;

interface IFtdiDevice : IDisposable
{
    public bool IsOpen { get; }
    
    public Dictionary<string, DeviceInformation> EnumerateDevices(uint productId, DeviceType deviceType);
    public FT_STATUS GetLibraryVersion(ref uint libraryVersion);
    public FT_STATUS GetNumberOfDevices(ref uint deviceCount, uint productId);
    /// <summary>
    /// The caller supplies the array that the method fills.
    /// </summary>
    public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] deviceList, uint productId);
    public FT_STATUS OpenBySerialNumber(string serialNumber, uint productId);
    public FT_STATUS Close();
    public FT_STATUS GetDeviceInfo(ref ulong type, ref ulong id, out string serialNumber, out string description);
    public FT_STATUS SetBitMode(byte mask, byte bitMode);
    public FT_STATUS GetPinStates(ref byte bitMode);
    public FT_STATUS SetBaudRate(uint baudRate);
    /// <summary>
    /// The two Write overloads differ only in whether the count is given as uint or int. Both
    /// report the amount written through bytesWritten.
    /// </summary>
    public FT_STATUS Write(ReadOnlySpan<byte> dataBuffer, uint bytesToWrite, ref uint bytesWritten);
    public FT_STATUS Write(ReadOnlySpan<byte> dataBuffer, int bytesToWrite, ref uint bytesWritten);
    public FT_STATUS StopInTask();
    public FT_STATUS RestartInTask();
    public FT_STATUS Purge(uint purgeMask);
    public FT_STATUS GetRxBytesWaiting(ref uint rxQueue);
    public FT_STATUS GetTxBytesWaiting(ref uint txQueue);
    public FT_STATUS InTransferSize(uint transferSize);
    /// <summary>
    /// The caller's span receives the data, and the number of bytes read comes back through
    /// numBytesRead.
    /// </summary>
    public FT_STATUS Read(System.Span<byte> dataBuffer, uint numBytesToRead, ref uint numBytesRead);
    public FT_STATUS GetLatency(ref byte latencyTime);
    public FT_STATUS SetLatency(byte latencyTime);
    public FT_STATUS SetFlowControl(ushort flowControl, byte signallingXon, byte signallingXoff);
    public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout);
    public FT_STATUS SetEventNotification(uint eventMask, EventWaitHandle eventHandle);
    public FT_STATUS CyclePort();
}
