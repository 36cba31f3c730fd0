/*
 * Wraps the native ftdi_* calls behind one private context, and CheckReturnValue turns every
 * negative return code into a HardwareCommunicationException. The constructor initializes the
 * context, OpenDevice binds it to a device, and the configuration, transfer and EEPROM methods
 * then act on that device until Close. EEPROM fields are read and decoded once and then served
 * from the decoded copy until WriteEEPROM marks that copy stale. The static GetDevices builds a
 * map from serial to IDs by briefly opening each device it finds in a separate instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.FtdiDevice.Properties;

namespace SolbeLor.FtdiDevice.LibFtdiWrapper;

public class LibFtdiWrapper
{
    private LibFtdiContext ftdi;
    /// <summary>
    /// While this is set, GetEEPROMValue uses the decoded fields without reading the chip again.
    /// WriteEEPROM clears it.
    /// </summary>
    private bool isEEPROMUpToDate;

    public LibFtdiWrapper()
    {
        LibFtdiMethods.ftdi_init(ref ftdi);
        isEEPROMUpToDate = false;
    }

    /// <summary>
    /// The search runs on a throwaway context, so it does not touch any instance's device. The
    /// method returns null when nothing matches. Otherwise each device whose USB strings can be
    /// read is keyed by its serial number, so devices reporting the same serial leave only the last
    /// one. IDs are split out of GetDeviceInfo's packed value, so 0x12345678 gives vendor 0x1234
    /// and product 0x5678.
    /// </summary>
    public static Dictionary<string, (uint vID, uint pID)>? GetDevices(uint vendorId, uint productId)
    {
        LibFtdiContext ctx = new LibFtdiContext();
        int ret = LibFtdiMethods.ftdi_usb_find_all(ref ctx, out var devList, (int)vendorId, (int)productId);

        var list = devList;

        if (list == IntPtr.Zero)
        {
            LibFtdiMethods.ftdi_list_free(ref devList);
            return null;
        }

        var result = new Dictionary<string, (uint vID, uint pID)>();

        while (list != IntPtr.Zero)
        {
            StringBuilder manufacturer = new StringBuilder(128);
            StringBuilder description = new StringBuilder(128);
            StringBuilder serial = new StringBuilder(128);
            LibFtdiContext tempCtx = new LibFtdiContext();
            
            var lftdi = Marshal.PtrToStructure<LibFtdiDeviceList>(list);
            IntPtr dev = lftdi.Dev;

            int result_str = LibFtdiMethods.ftdi_usb_get_strings(ref tempCtx, dev, manufacturer, manufacturer.Capacity, description, description.Capacity, serial, serial.Capacity);

            if (result_str >= 0)
            {
                // Each device gets its own instance, which is opened by the serial just read and
                // closed again before the next node.
                LibFtdiWrapper cachedFtdiWrapper = new LibFtdiWrapper();
                
                cachedFtdiWrapper.OpenDevice(vendorId, productId, serial.ToString());
                cachedFtdiWrapper.GetDeviceInfo(out _, out var idCache, out _, out _);
                cachedFtdiWrapper.Close();
                
                result[serial.ToString()] = ((uint)((idCache & 0xFFFF0000) >> 16), (uint)(idCache & 0xFFFF));
            }

            list = lftdi.Next;
        }

        LibFtdiMethods.ftdi_list_free(ref devList);

        return result;
    }

    public bool IsOpen { get; private set; }

    /// <summary>
    /// Throws InvalidOperationException if this instance already holds a device. IsOpen becomes
    /// true only after the native call succeeds, because CheckReturnValue throws first on failure.
    /// </summary>
    public void OpenDevice(uint vendorId, uint productId)
    {
        if (IsOpen)
        {
            throw new InvalidOperationException("Device is already open!");
        }
        
        var ret = LibFtdiMethods.ftdi_usb_open(ref ftdi, (int)vendorId, (int)productId);
        CheckReturnValue(ret);

        IsOpen = true;
    }

    /// <summary>
    /// Works like the other overload but selects the device by serial number, with no description
    /// filter and index 0.
    /// </summary>
    public void OpenDevice(uint vendorId, uint productId, string serial)
    {
        if (IsOpen)
        {
            throw new InvalidOperationException("Device is already open!");
        }
        
        var ret = LibFtdiMethods.ftdi_usb_open_desc_index(ref ftdi, (int)vendorId, (int)productId, null, serial, 0);
        CheckReturnValue(ret);

        IsOpen = true;
    }

    public void Close()
    {
        var ret = LibFtdiMethods.ftdi_usb_close(ref ftdi);
        CheckReturnValue(ret);

        IsOpen = false;
    }

    public void Reset()
    {
        var ret = LibFtdiMethods.ftdi_usb_reset(ref ftdi);
        CheckReturnValue(ret);
    }

    public void PurgeBuffers()
    {
        var ret = LibFtdiMethods.ftdi_usb_purge_buffers(ref ftdi);
        CheckReturnValue(ret);
    }

    public void SetFlowControl(FtdiFlowControlMode flowControl)
    {
        var ret = LibFtdiMethods.ftdi_setflowctrl(ref ftdi, (int)flowControl);
        CheckReturnValue(ret);
    }

    /// <summary>
    /// The chip size from the decoded EEPROM sets the buffer length, and the raw EEPROM image is
    /// then copied into that buffer of chipSize bytes.
    /// </summary>
    public byte[] ReadEEPROMBytes()
    {
        ReadEEPROM();
        isEEPROMUpToDate = true;

        var ret = LibFtdiMethods.ftdi_get_eeprom_value(ref ftdi, FtdiEEPROMValue.CHIP_SIZE, out var chipSize);
        CheckReturnValue(ret);

        var buffer = new byte[chipSize];
        ret = LibFtdiMethods.ftdi_read_eeprom(ref ftdi);
        CheckReturnValue(ret);

        ret = LibFtdiMethods.ftdi_get_eeprom_buf(ref ftdi, buffer, buffer.Length);
        CheckReturnValue(ret);

        return buffer;
    }

    /// <summary>
    /// Reads and decodes the EEPROM on first use. Later calls return decoded values without
    /// touching the device until WriteEEPROM resets the flag.
    /// </summary>
    public int GetEEPROMValue(FtdiEEPROMValue value)
    {
        if (!isEEPROMUpToDate)
        {
            ReadEEPROM();
            isEEPROMUpToDate = true;
        }

        int ret = LibFtdiMethods.ftdi_get_eeprom_value(ref ftdi, value, out var result);
        CheckReturnValue(ret);

        return result;
    }

    /// <summary>
    /// Changes the value in the context and rebuilds the EEPROM image but writes nothing to the
    /// chip. WriteEEPROM must follow to store the change.
    /// </summary>
    public void SetEEPROMValue(FtdiEEPROMValue valueID, int value)
    {
        var ret = LibFtdiMethods.ftdi_set_eeprom_value(ref ftdi, valueID, value);
        CheckReturnValue(ret);

        ret = LibFtdiMethods.ftdi_eeprom_build(ref ftdi);
        CheckReturnValue(ret);
    }

    /// <summary>
    /// After the image is stored, the decoded copy is marked stale so the next GetEEPROMValue reads
    /// the chip again.
    /// </summary>
    public void WriteEEPROM()
    {
        var ret = LibFtdiMethods.ftdi_write_eeprom(ref ftdi);
        CheckReturnValue(ret);

        isEEPROMUpToDate = false;
    }

    public void EEPROMInitDefaults(string manufacturer, string product, string serial)
    {
        var ret = LibFtdiMethods.ftdi_eeprom_initdefaults(ref ftdi, manufacturer, product, serial);
        CheckReturnValue(ret);
    }

    /// <summary>
    /// Parses the strings from a raw image such as the one ReadEEPROMBytes returns. Each number
    /// pair gives the index of the pointer byte and of the length byte for one string.
    /// </summary>
    public (string manufacturer, string product, string serial) ReadEEPROMStrings(byte[] buf)
    {
        var ret = LibFtdiMethods.ftdi_get_eeprom_value(ref ftdi, FtdiEEPROMValue.CHIP_SIZE, out var eepromSize);
        CheckReturnValue(ret);

        string manufacturer = ReadEEPROMString(14, 15, buf, eepromSize);
        string product = ReadEEPROMString(16, 17, buf, eepromSize);
        string serial = ReadEEPROMString(18, 19, buf, eepromSize);

        return (manufacturer, product, serial);
    }

    /// <summary>
    /// Each string counts as its UTF-16 size plus two bytes. For example, "AB", "CD" and "1" take 6
    /// + 6 + 4 = 16 bytes. If the total exceeds the user area, the method throws before anything is
    /// written. Otherwise it sets the strings, rebuilds the image and writes it to the chip.
    /// </summary>
    public void SetEEPROMStrings(string manufacturer, string product, string serial)
    {
        var eepromSize = GetEEPROMUserAreaSize();
        var manufacturerLength = Encoding.Unicode.GetByteCount(manufacturer);
        var productLength = Encoding.Unicode.GetByteCount(product);
        var serialLength = Encoding.Unicode.GetByteCount(serial);

        manufacturerLength += 2;
        productLength += 2;
        serialLength += 2;

        var totalLength = manufacturerLength + productLength + serialLength;

        if (totalLength > eepromSize)
        {
            throw new ArgumentOutOfRangeException(Resources.EEPROMStringLengthExceeded);
        }

        var ret = LibFtdiMethods.ftdi_eeprom_set_strings(ref ftdi, manufacturer, product, serial);
        CheckReturnValue(ret);

        ret = LibFtdiMethods.ftdi_eeprom_build(ref ftdi);
        CheckReturnValue(ret);

        ret = LibFtdiMethods.ftdi_write_eeprom(ref ftdi);
        CheckReturnValue(ret);
    }

    public void SetLatency(byte latency)
    {
        var ret = LibFtdiMethods.ftdi_set_latency_timer(ref ftdi, latency);
        CheckReturnValue(ret);
    }

    public void SetBaudRate(uint baudRate)
    {
        var ret = LibFtdiMethods.ftdi_set_baudrate(ref ftdi, (int)baudRate);
        CheckReturnValue(ret);
    }

    public void SetDataCharacteristics(FtdiBitsType wordLength, FtdiStopBitsType stopBits, FtdiParityType parity)
    {
        var ret = LibFtdiMethods.ftdi_set_line_property(ref ftdi, (int)wordLength, (int)stopBits, (int)parity);
        CheckReturnValue(ret);
    }

    /// <summary>
    /// The native return value is the count written, and it is stored only after CheckReturnValue
    /// has accepted it as non-negative.
    /// </summary>
    public void Write(byte[] dataBuffer, uint bytesToWrite, ref uint bytesWritten)
    {
        var ret = LibFtdiMethods.ftdi_write_data(ref ftdi, dataBuffer, (int)bytesToWrite);
        CheckReturnValue(ret);

        bytesWritten = (uint)ret;
    }

    /// <summary>
    /// A result of zero passes CheckReturnValue and is returned as is.
    /// </summary>
    public int ReadData(byte[] buffer, int size)
    {
        var ret = LibFtdiMethods.ftdi_read_data(ref ftdi, buffer, size);
        CheckReturnValue(ret);

        return ret;
    }

    /// <summary>
    /// Takes the vendor and product IDs from the decoded EEPROM, finds matching devices and reads
    /// the strings of the first one listed. It then closes this instance and reopens by that
    /// serial, so the context ends up holding that device. If no device is found, serialNumber and
    /// description come back empty and the open state is left unchanged.
    /// </summary>
    public void GetDeviceInfo(out FtdiChipType type, out ulong id, out string serialNumber, out string description)
    {
        // These builders are created with a 128-character capacity, which is what is passed to
        // the string query as the buffer length.
        StringBuilder manufacturer = new StringBuilder(128);
        StringBuilder productDescription = new StringBuilder(128);
        StringBuilder serial = new StringBuilder(128);

        var vendorId = GetEEPROMValue(FtdiEEPROMValue.VENDOR_ID);
        var productId = GetEEPROMValue(FtdiEEPROMValue.PRODUCT_ID);

        var ret = LibFtdiMethods.ftdi_usb_find_all(ref ftdi, out var devList, vendorId, productId);
        CheckReturnValue(ret);

        if (devList != IntPtr.Zero)
        {
            var lftdi = Marshal.PtrToStructure<LibFtdiDeviceList>(devList);
            IntPtr dev = lftdi.Dev;
            ret = LibFtdiMethods.ftdi_usb_get_strings(ref ftdi, dev, manufacturer, manufacturer.Capacity, productDescription, productDescription.Capacity, serial, serial.Capacity);
            LibFtdiMethods.ftdi_list_free(ref devList);
            CheckReturnValue(ret);

            Close();
            ret = LibFtdiMethods.ftdi_usb_open_desc(ref ftdi, vendorId, productId, null, serial.ToString());
            CheckReturnValue(ret);
            IsOpen = true;
        }

        serialNumber = serial.ToString();
        description = productDescription.ToString();
        type = ftdi.Type;
        // The vendor goes into the high 16 bits, so vendor 0x1234 and product 0x5678 give
        // 0x12345678.
        id = (uint)((vendorId << 16) | productId);
    }

    public byte ReadPins()
    {
        var ret = LibFtdiMethods.ftdi_read_pins(ref ftdi, out var pins);
        CheckReturnValue(ret);

        return pins;
    }

    public void SetBitMode(byte bitmask, FtdiBitMode mode)
    {
        var ret = LibFtdiMethods.ftdi_set_bitmode(ref ftdi, bitmask, mode);
        CheckReturnValue(ret);
    }

    public byte GetLatency()
    {
        int ret = LibFtdiMethods.ftdi_get_latency_timer(ref ftdi, out var latency);
        CheckReturnValue(ret);

        return latency;
    }

    public void SetInTransferSize(uint size)
    {
        var result = LibFtdiMethods.ftdi_read_data_set_chunksize(ref ftdi, size);
        CheckReturnValue(result);
    }

    public uint GetInTransferSize()
    {
        var result = LibFtdiMethods.ftdi_read_data_get_chunksize(ref ftdi, out uint chunkSize);
        CheckReturnValue(result);

        return chunkSize;
    }

    public void SetWriteTransferSize(uint size)
    {
        var result = LibFtdiMethods.ftdi_write_data_set_chunksize(ref ftdi, size);
        CheckReturnValue(result);
    }

    public uint GetWriteTransferSize()
    {
        var result = LibFtdiMethods.ftdi_write_data_get_chunksize(ref ftdi, out uint chunkSize);
        CheckReturnValue(result);
        return chunkSize;
    }

    /// <summary>
    /// The length byte counts two leading bytes that are skipped, so a length byte of 26 gives
    /// length 13 and 24 bytes of UTF-16 text. The pointer byte is masked with eepromSize - 1; for
    /// example, 0x9A on a 256-byte chip stays 154 and the text starts at 156. The method returns
    /// null when the length byte is below 2 or the text would run past the buffer.
    /// </summary>
    private static string ReadEEPROMString(int offsetAddress, int lengthAddress, byte[] eepromBuffer, int eepromSize)
    {
        int optionValue = eepromBuffer[lengthAddress];
        int length = optionValue / 2;

        if (length <= 0)
            return null;

        int startIndex = eepromBuffer[offsetAddress] & (eepromSize - 1);
        int offset = startIndex + 2;
        int byteCount = (length * 2) - 2;

        if (offset + byteCount > eepromBuffer.Length)
            return null;

        var tempBuffer = new byte[byteCount];
        Array.Copy(eepromBuffer, offset, tempBuffer, 0, byteCount);

        return Encoding.Unicode.GetString(tempBuffer, 0, byteCount).TrimEnd('\0');
    }

    /// <summary>
    /// Non-negative results pass through, so the counts from reads and writes survive. A negative
    /// result becomes a HardwareCommunicationException carrying the library's last error text.
    /// </summary>
    private void CheckReturnValue(int ret)
    {
        if (ret >= 0)
        {
            return;
        }

        var err = LibFtdiMethods.ftdi_get_error_string(ref ftdi);
        throw new HardwareCommunicationException(Marshal.PtrToStringAnsi(err));
    }

    /// <summary>
    /// Only one chip type value is accepted, and it gives an 80-byte (0x50) area. Any other type
    /// throws, so SetEEPROMStrings fails on those chips.
    /// </summary>
    private int GetEEPROMUserAreaSize()
    {
        var ret = LibFtdiMethods.ftdi_get_eeprom_value(ref ftdi, FtdiEEPROMValue.CHIP_TYPE, out var chipType);
        CheckReturnValue(ret);

        switch (chipType)
        {
            case 0x56:
                return 0x50;
            default:
                throw new ArgumentOutOfRangeException(Resources.EEPROMStringsDeviceNotSupported);
        }
    }

    /// <summary>
    /// Reads the raw EEPROM into the context and decodes it into fields. Both callers set
    /// isEEPROMUpToDate only after this returns.
    /// </summary>
    private void ReadEEPROM()
    {
        var ret = LibFtdiMethods.ftdi_read_eeprom(ref ftdi);
        CheckReturnValue(ret);

        ret = LibFtdiMethods.ftdi_eeprom_decode(ref ftdi, 0);
        CheckReturnValue(ret);
    }
}
