/*
 * Declares the managed bindings to the native ftdi1.dll library, most of which take the context
 * struct by reference so the runtime copies it in and out on each call. For device listing, USB
 * strings and the EEPROM read, decode, value and buffer calls, a managed wrapper does that copy by
 * hand instead: it writes the struct into an unmanaged block, calls a same-named extern that takes
 * the raw pointer, and copies the block back into the caller's struct before freeing it. ftdi_new
 * and ftdi_deinit work on a raw context pointer rather than on the struct. Reading EEPROM values
 * goes ftdi_read_eeprom, ftdi_eeprom_decode, then ftdi_get_eeprom_value or ftdi_get_eeprom_buf.
 */
using System;
using System.Runtime.InteropServices;

namespace SolbeLor.FtdiDevice.LibFtdiWrapper;

/// <summary>
/// Same-named overloads differ only in taking the context as a ref struct or as nint, so passing a
/// LibFtdiContext variable by ref picks the managed wrapper and passing a pointer picks the extern.
/// </summary>
internal static class LibFtdiMethods
{
    //LibFtdi
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint ftdi_new();

    /// <summary>
    /// Every import uses the Cdecl calling convention, and a library named ftdi1.dll must be
    /// loadable at run time.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_init(ref LibFtdiContext ftdi);
    
    /// <summary>
    /// Copies the context into unmanaged memory, calls the import, copies it back and frees the
    /// memory. Changes the native call makes to the context, such as a new USB context pointer, are
    /// carried back into the caller's struct; pointers it holds stay owned by the native side.
    /// </summary>
    public static int ftdi_usb_find_all(ref LibFtdiContext ftdi, out IntPtr devList, int vendorId, int productId)
    {
        // Marshal.SizeOf gives the unmanaged layout size, which can differ from the managed size;
        // the block holds nothing until StructureToPtr fills it.
        nint pftdi = Marshal.AllocHGlobal(Marshal.SizeOf(ftdi));
        // fDeleteOld is false because the block is freshly allocated, so there is no earlier
        // content whose referenced memory would need releasing.
        Marshal.StructureToPtr(ftdi, pftdi, false);

        // Passing the nint selects the extern overload below; devList receives the head of a
        // native list that later goes to ftdi_list_free.
        int ret = ftdi_usb_find_all(pftdi, out devList, vendorId, productId);

        // A new struct value is read from the block the native code may have changed and assigned
        // through ref, so the caller sees those fields.
        ftdi = Marshal.PtrToStructure<LibFtdiContext>(pftdi);
        // The block is freed only after the copy-back; pointers inside the struct were copied as
        // plain values, so freeing the block does not free what they point to.
        Marshal.FreeHGlobal(pftdi);
        
        return ret;
    }

    /// <summary>
    /// In libftdi a non-negative return is the number of devices found and a negative one is an
    /// error code.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_find_all(nint ftdi, out IntPtr devList, int vendorId, int productId);
    
    /// <summary>
    /// Same copy-in and copy-out pattern. Each builder's length must not exceed its Capacity, or
    /// the native call can write past the buffer.
    /// </summary>
    public static int ftdi_usb_get_strings(ref LibFtdiContext ftdi, IntPtr dev, [Out] System.Text.StringBuilder manufacturer, int mnf_len, [Out] System.Text.StringBuilder description, int desc_len, [Out] System.Text.StringBuilder serial, int serial_len)
    {
        nint pftdi = Marshal.AllocHGlobal(Marshal.SizeOf(ftdi));
        Marshal.StructureToPtr(ftdi, pftdi, false);

        // With [Out], the marshaller copies the native text back into each builder after the call;
        // each length argument tells the native side how much room it has.
        int ret = ftdi_usb_get_strings(pftdi, dev, manufacturer, mnf_len, description, desc_len, serial, serial_len);

        ftdi = Marshal.PtrToStructure<LibFtdiContext>(pftdi);
        Marshal.FreeHGlobal(pftdi);
        
        return ret;
    }
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_get_strings(nint ftdi, IntPtr dev, [Out] System.Text.StringBuilder manufacturer, int mnf_len, [Out] System.Text.StringBuilder description, int desc_len, [Out] System.Text.StringBuilder serial, int serial_len);

    /// <summary>
    /// buf is only copied back, so size must not exceed buf.Length; in libftdi the return is the
    /// byte count read, 0 when nothing was waiting, or a negative error.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_data(ref LibFtdiContext ftdi, [Out] byte[] buf, int size);
    
    /// <summary>
    /// Takes the list head by reference; the caller must not walk the list after this.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ftdi_list_free(ref IntPtr devList);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_close(ref LibFtdiContext ftdi);
    
    /// <summary>
    /// The latency timer value is in milliseconds.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_get_latency_timer(ref LibFtdiContext ftdi, out byte buffer);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_latency_timer(ref LibFtdiContext ftdi, byte latency);

    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_setflowctrl(ref LibFtdiContext ftdi, int flowctrl);

    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_pins(ref LibFtdiContext ftdi, out byte pins);

    /// <summary>
    /// EntryPoint names the same symbol the default would bind; in libftdi each set bit in bitmask
    /// makes that pin an output in the modes that use it.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ftdi_set_bitmode")]
    public static extern int ftdi_set_bitmode(ref LibFtdiContext ftdi, byte bitmask, FtdiBitMode mode);
    
    /// <summary>
    /// Clears both the receive and transmit buffers of the chip.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_purge_buffers(ref LibFtdiContext ftdi);
    
    /// <summary>
    /// Returns a pointer owned by the context; it is read right away and never freed here.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint ftdi_get_error_string(ref LibFtdiContext ftdi);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_baudrate(ref LibFtdiContext ftdi, int baudrate);

    /// <summary>
    /// Opens the first device matching the vendor and product IDs.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_open(ref LibFtdiContext ftdi, int vendor, int product);
    
    /// <summary>
    /// Strings are passed as ANSI; a null argument matches any value.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ftdi_usb_open_desc_index(ref LibFtdiContext ftdi, int vendor, int product, string? description, string? serial, uint index);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ftdi_usb_open_desc(ref LibFtdiContext ftdi, int vendor, int product, string? description, string? serial);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_reset(ref LibFtdiContext ftdi);
    
    /// <summary>
    /// [In] copies buf to the native side only; the return is the number of bytes written or a
    /// negative error.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_write_data(ref LibFtdiContext ftdi, [In] byte[] buf, int size);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_line_property(ref LibFtdiContext ftdi, int bits, int sbit, int parity);
    
    /// <summary>
    /// The chunk size getters and setters set how many bytes each USB transfer of a read or write
    /// carries.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_data_get_chunksize(ref LibFtdiContext ftdi, out uint chunkSize);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_data_set_chunksize(ref LibFtdiContext ftdi, uint chunkSize);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_write_data_get_chunksize(ref LibFtdiContext ftdi, out uint chunkSize);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_write_data_set_chunksize(ref LibFtdiContext ftdi, uint chunkSize);

    /// <summary>
    /// The caller's variable is passed by value onward and left unchanged, so after this call it
    /// still holds the old address, which must not be used again.
    /// </summary>
    public static int ftdi_deinit(ref nint ftdi)
    {
        return ftdi_deinit(ftdi);
    }

    /// <summary>
    /// Private so that callers go through the ref wrapper above.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ftdi_deinit(nint ftdi);
    
    //LibFtdi EEPROM
    public static int ftdi_get_eeprom_value(ref LibFtdiContext ftdi, FtdiEEPROMValue value, out int ret)
    {
        nint pftdi = Marshal.AllocHGlobal(Marshal.SizeOf(ftdi));
        Marshal.StructureToPtr(ftdi, pftdi, false);
        
        // The decoded value arrives in ret; the return value is only the status of the call.
        int result = ftdi_get_eeprom_value(pftdi, value, out ret);

        ftdi = Marshal.PtrToStructure<LibFtdiContext>(pftdi);
        Marshal.FreeHGlobal(pftdi);
        
        return result;
    }
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_get_eeprom_value(nint ftdi, FtdiEEPROMValue value, out int ret);
    
    /// <summary>
    /// Fills the context's raw image; values cannot be read until decoded.
    /// </summary>
    public static int ftdi_read_eeprom(ref LibFtdiContext ftdi)
    {
        nint pftdi = Marshal.AllocHGlobal(Marshal.SizeOf(ftdi));
        Marshal.StructureToPtr(ftdi, pftdi, false);
        
        // The raw image is read into the native context, so the copy-back afterwards carries the
        // updated struct to the caller.
        int result = ftdi_read_eeprom(pftdi);

        ftdi = Marshal.PtrToStructure<LibFtdiContext>(pftdi);
        Marshal.FreeHGlobal(pftdi);
        
        return result;
    }
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_eeprom(nint ftdi);

    public static int ftdi_eeprom_decode(ref LibFtdiContext ftdi, int ignoreChecksum)
    {
        nint pftdi = Marshal.AllocHGlobal(Marshal.SizeOf(ftdi));
        Marshal.StructureToPtr(ftdi, pftdi, false);

        // A nonzero ignoreChecksum lets decoding go ahead even when the image's checksum does not
        // match.
        int result = ftdi_eeprom_decode(pftdi, ignoreChecksum);
        
        ftdi = Marshal.PtrToStructure<LibFtdiContext>(pftdi);
        Marshal.FreeHGlobal(pftdi);
        
        return result;
    }
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_eeprom_decode(nint ftdi, int ignoreChecksum);

    /// <summary>
    /// size is the number of bytes copied out, so buf must be at least that long.
    /// </summary>
    public static int ftdi_get_eeprom_buf(ref LibFtdiContext ftdi, [Out] byte[] buf, int size)
    {
        nint pftdi = Marshal.AllocHGlobal(Marshal.SizeOf(ftdi));
        Marshal.StructureToPtr(ftdi, pftdi, false);

        // The bytes come from the raw image held in the context, so an EEPROM read must come
        // first.
        int result = ftdi_get_eeprom_buf(pftdi, buf, size);
        
        ftdi = Marshal.PtrToStructure<LibFtdiContext>(pftdi);
        Marshal.FreeHGlobal(pftdi);
        
        return result;
    }
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_get_eeprom_buf(nint ftdi, [Out] byte[] buf, int size);

    /// <summary>
    /// Changes only the values held in the context; the device keeps its contents until the image
    /// is rebuilt and written.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_eeprom_value(ref LibFtdiContext ftdi, FtdiEEPROMValue valueId, int value);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int ftdi_eeprom_initdefaults(ref LibFtdiContext ftdi, string? manufacturer, string? product, string? serial);

    /// <summary>
    /// Writes the raw image held in the context, as built by ftdi_eeprom_build, to the chip.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_write_eeprom(ref LibFtdiContext ftdi);
    
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_erase_eeprom(ref LibFtdiContext ftdi);
    
    /// <summary>
    /// Rebuilds the raw image from the values held in the context, after ftdi_set_eeprom_value or
    /// ftdi_eeprom_set_strings.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_eeprom_build(ref LibFtdiContext ftdi);
    
    /// <summary>
    /// Without a CharSet the strings still marshal as ANSI, the DllImport default, and unlike the
    /// other string imports these parameters are not declared nullable.
    /// </summary>
    [DllImport("ftdi1.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_eeprom_set_strings(ref LibFtdiContext ftdi, string manufacturer, string product, string serial);
}
