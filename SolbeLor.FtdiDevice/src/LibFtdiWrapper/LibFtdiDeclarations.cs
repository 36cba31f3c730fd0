/*
 * Managed layouts of structures exchanged with the native ftdi_* calls. LibFtdiContext is passed
 * by reference to those calls, so its field order and types decide what the native side reads and
 * writes, while the wrapper itself reads only Type. LibFtdiDeviceList is one node of the linked
 * list returned by a device search, walked through Next until Next is zero.
 */
using System;

namespace SolbeLor.FtdiDevice.LibFtdiWrapper;

public struct LibFtdiContext
{
    public IntPtr UsbCtx;
    public IntPtr UsbDev;
    
    private int
        usbReadTimeout,
        usbWriteTimeout;
    
    public FtdiChipType Type;
    
    private int baudRate;
    
    private byte bitBangEnabled;
    
    //READ BUFFERING
    private unsafe byte* readBuffer;
    private uint readBufferOffset, readBufferRemaining, readBufferChunkSize;
    
    //WRITE BUFFERING
    private uint writeBufferChunkSize;
    
    //MAX PACKET SIZE
    private uint maxPacketSize;
    
    //"Backwards" compatibility
    private int
        iFace,          //Interface being used
        index,          //Index for port selection
        inEp,           //IN endpoint
        outEp;          //OUT endpoint
    
    private byte bitBangMode;
    
    private IntPtr errorStr;
    
    //Async read/write
    private IntPtr asyncUsbBuffer;
    private uint asyncUsbBufferSize;
    
    private FtdiModuleDetachMode moduleDetachMode;
}

public struct LibFtdiDeviceList
{
    public IntPtr Next;
    public IntPtr Dev;
}

public struct LibFtdiVersionInfo
{
    public int Major;
    public int Minor;
    public int Micro;
    public unsafe byte* VersionStr;
    public unsafe byte* SnapshotStr;
}
