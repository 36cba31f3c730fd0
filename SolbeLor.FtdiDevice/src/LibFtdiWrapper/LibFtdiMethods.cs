/*
 * Binds the native libftdi1 C API for FTDI USB chips as P/Invoke entry points and controls where
 * the runtime loads that library from. Most imports take a LibFtdiContext by reference. Callers
 * prepare one context, open a device on it, and then run configuration, transfer and EEPROM calls
 * against that same context. The static constructor registers ResolveNativeLibs for the whole
 * assembly before any import is bound. The resolver asks GetNativeLibPath for a folder keyed on OS
 * and CPU architecture, adds the platform's file extension, and loads that file or throws if it is
 * absent.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.FtdiDevice.LibFtdiWrapper;

/// <summary>
///     Contains static methods for operating the native libftdi1 library
/// </summary>
internal static class LibFtdiMethods
{
    /// <summary>
    /// ftdi_init fills a caller-owned context in place through the ref and is paired with
    /// ftdi_deinit on that same struct.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_init", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_init(ref LibFtdiContext ftdi);

    /// <summary>
    /// ftdi_new returns a pointer to a natively allocated context instead; that pointer is released
    /// with ftdi_free, not with ftdi_deinit.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_new", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ftdi_new();

    [DllImport(LibFtdi, EntryPoint = "ftdi_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ftdi_free(IntPtr ftdi);

    /// <summary>
    /// The interface number selects a channel on multi-interface chips and is stored in the
    /// context, so it is set before the open calls that should use it.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_set_interface", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_interface(ref LibFtdiContext ftdi, int iface);

    [DllImport(LibFtdi, EntryPoint = "ftdi_deinit", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ftdi_deinit(ref LibFtdiContext ftdi);

    [DllImport(LibFtdi, EntryPoint = "ftdi_set_usbdev", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ftdi_set_usbdev(ref LibFtdiContext ftdi, IntPtr usbdev);

    /// <summary>
    /// The struct is returned by value, so the layout of LibFtdiVersionInfo must match the native
    /// return struct field for field.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_get_library_version", CallingConvention = CallingConvention.Cdecl)]
    public static extern LibFtdiVersionInfo ftdi_get_library_version();

    /// <summary>
    /// ftdi_usb_find_all writes the head of a natively allocated device list into devlist and
    /// returns the number of devices found, negative on error. The list stays owned by libftdi
    /// until it is handed to ftdi_list_free or ftdi_list_free2. Device pointers read from it are
    /// what ftdi_usb_get_strings and ftdi_usb_open_dev expect.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_find_all", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_find_all(ref LibFtdiContext ftdi,
        out IntPtr devlist, int vendor, int product);

    /// <summary>
    /// The list is passed by reference so the native side can clear the caller's variable after
    /// freeing it.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_list_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ftdi_list_free(ref IntPtr devlist);

    /// <summary>
    /// This frees the same kind of list but takes it by value, so the caller's IntPtr keeps its old
    /// value and must not be used again.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_list_free2", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ftdi_list_free2(IntPtr devlist);

    /// <summary>
    /// Each StringBuilder is a caller-sized output buffer, and its capacity must be at least the
    /// matching length argument, because native code writes up to that many characters into it. For
    /// example, a StringBuilder created with capacity 128 is passed together with a length of 128.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_get_strings", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_get_strings(ref LibFtdiContext ftdi, IntPtr usb_dev,
        StringBuilder manufacturer, int manufacturer_len, StringBuilder description, int description_len,
        StringBuilder serial, int serial_len);

    [DllImport(LibFtdi, EntryPoint = "ftdi_eeprom_set_strings", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_eeprom_set_strings(ref LibFtdiContext ftdi, string manufacturer, string product,
        string serial);

    /// <summary>
    ///     Opens the first device with a given, vendor id and product id.
    /// </summary>
    /// <param name="ftdi"></param>
    /// <param name="vendor"></param>
    /// <param name="product"></param>
    /// <returns> 0 on success, negative on error </returns>
    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_open", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_open(ref LibFtdiContext ftdi, int vendor, int product);

    /// <summary>
    ///     Opens the first device with a given description and serial number.
    /// </summary>
    /// <param name="ftdi"></param>
    /// <param name="vendor"></param>
    /// <param name="product"></param>
    /// <param name="description"></param>
    /// <param name="serial"></param>
    /// <returns> 0 on success, negative on error </returns>
    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_open_desc", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_open_desc(ref LibFtdiContext ftdi, int vendor, int product,
        string description, string serial);

    /// <summary>
    /// This works like ftdi_usb_open_desc but skips matches. An index of 0 opens the first device
    /// that matches vendor, product, description and serial, 1 opens the second, and so on.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_open_desc_index", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_open_desc_index(ref LibFtdiContext ftdi, int vendor, int product,
        string description, string serial, uint index);

    /// <summary>
    /// dev must be a device pointer from a ftdi_usb_find_all list that has not yet been freed.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_open_dev", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_open_dev(ref LibFtdiContext ftdi, IntPtr dev);

    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_open_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_open_string(ref LibFtdiContext ftdi, string description);

    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_close", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_close(ref LibFtdiContext ftdi);

    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_reset", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_reset(ref LibFtdiContext ftdi);

    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_purge_rx_buffer", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_purge_rx_buffer(ref LibFtdiContext ftdi);

    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_purge_tx_buffer", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_purge_tx_buffer(ref LibFtdiContext ftdi);

    [DllImport(LibFtdi, EntryPoint = "ftdi_usb_purge_buffers", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_usb_purge_buffers(ref LibFtdiContext ftdi);

    [DllImport(LibFtdi, EntryPoint = "ftdi_set_baudrate", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_baudrate(ref LibFtdiContext ftdi, int baudrate);

    [DllImport(LibFtdi, EntryPoint = "ftdi_set_line_property", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_line_property(ref LibFtdiContext ftdi,
        int bits, int stopbits, int parity);

    [DllImport(LibFtdi, EntryPoint = "ftdi_set_line_property2", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_line_property2(ref LibFtdiContext ftdi,
        int bits, int stopbits, int parity, int break_type);

    /// <summary>
    /// The byte array is passed as a pointer for the duration of the call, so size must not exceed
    /// buf.Length. The return value is the number of bytes actually read: 0 when nothing arrived,
    /// negative on error.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_read_data", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_data(ref LibFtdiContext ftdi,
        byte[] buf, int size);

    [DllImport(LibFtdi, EntryPoint = "ftdi_read_data_set_chunksize", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_data_set_chunksize(ref LibFtdiContext ftdi, uint chunksize);

    [DllImport(LibFtdi, EntryPoint = "ftdi_read_data_get_chunksize", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_data_get_chunksize(ref LibFtdiContext ftdi, out uint chunksize);

    /// <summary>
    /// As with reading, size must not exceed buf.Length. A non-negative result is the number of
    /// bytes written.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_write_data", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_write_data(ref LibFtdiContext ftdi,
        byte[] buf, int size);

    [DllImport(LibFtdi, EntryPoint = "ftdi_write_data_set_chunksize", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_write_data_set_chunksize(ref LibFtdiContext ftdi, uint chunksize);

    [DllImport(LibFtdi, EntryPoint = "ftdi_write_data_get_chunksize", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_write_data_get_chunksize(ref LibFtdiContext ftdi, out uint chunksize);

    /// <summary>
    /// Unlike ftdi_write_data, this returns a transfer-control pointer rather than a count. The
    /// transfer is finished by passing that pointer to ftdi_transfer_data_done, which returns the
    /// byte count or a negative error.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_write_data_submit", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ftdi_write_data_submit(ref LibFtdiContext ftdi,
        byte[] buf, int size);

    [DllImport(LibFtdi, EntryPoint = "ftdi_read_data_submit", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ftdi_read_data_submit(ref LibFtdiContext ftdi,
        byte[] buf, int size);

    [DllImport(LibFtdi, EntryPoint = "ftdi_transfer_data_done", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_transfer_data_done(IntPtr tc);

    /// <summary>
    /// In bitbang modes each 1 bit in bitmask makes that pin an output. For example, 0x0F drives
    /// the low four pins and leaves the upper four as inputs.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_set_bitmode", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_bitmode(ref LibFtdiContext ftdi,
        byte bitmask, FtdiBitMode mode);

    [DllImport(LibFtdi, EntryPoint = "ftdi_disable_bitbang", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_disable_bitbang(ref LibFtdiContext ftdi);

    /// <summary>
    /// This reads the current pin levels directly into pins, separately from the data stream
    /// returned by ftdi_read_data.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_read_pins", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_pins(ref LibFtdiContext ftdi, out byte pins);

    /// <summary>
    /// The latency timer is in milliseconds and bounds how long the chip holds a partly filled
    /// buffer before sending it.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_set_latency_timer", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_latency_timer(ref LibFtdiContext ftdi, byte latency);

    [DllImport(LibFtdi, EntryPoint = "ftdi_get_latency_timer", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_get_latency_timer(ref LibFtdiContext ftdi, out byte latency);

    [DllImport(LibFtdi, EntryPoint = "ftdi_poll_modem_status", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_poll_modem_status(ref LibFtdiContext ftdi, out ushort status);

    [DllImport(LibFtdi, EntryPoint = "ftdi_setflowctrl", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_setflowctrl(ref LibFtdiContext ftdi, int flowctrl);

    [DllImport(LibFtdi, EntryPoint = "ftdi_setdtr_rts", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_setdtr_rts(ref LibFtdiContext ftdi, int dtr, int rts);

    [DllImport(LibFtdi, EntryPoint = "ftdi_setdtr", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_setdtr(ref LibFtdiContext ftdi, int state);

    [DllImport(LibFtdi, EntryPoint = "ftdi_setrts", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_setrts(ref LibFtdiContext ftdi, int state);

    [DllImport(LibFtdi, EntryPoint = "ftdi_set_event_char", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_event_char(ref LibFtdiContext ftdi,
        byte eventch, byte enable);

    [DllImport(LibFtdi, EntryPoint = "ftdi_set_error_char", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_error_char(ref LibFtdiContext ftdi,
        byte errorch, byte enable);

    [DllImport(LibFtdi, EntryPoint = "ftdi_eeprom_initdefaults", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_eeprom_initdefaults(ref LibFtdiContext ftdi,
        string manufacturer, string product, string serial);

    /// <summary>
    /// EEPROM changes follow a fixed order: ftdi_read_eeprom fills the raw buffer in the context,
    /// ftdi_eeprom_decode parses it, and ftdi_set_eeprom_value edits fields. ftdi_eeprom_build then
    /// encodes those fields back into the buffer, and ftdi_write_eeprom sends it to the chip.
    /// Skipping the build step writes the old buffer.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_eeprom_build", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_eeprom_build(ref LibFtdiContext ftdi);

    [DllImport(LibFtdi, EntryPoint = "ftdi_eeprom_decode", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_eeprom_decode(ref LibFtdiContext ftdi, int verbose);

    [DllImport(LibFtdi, EntryPoint = "ftdi_get_eeprom_value", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_get_eeprom_value(ref LibFtdiContext ftdi,
        FtdiEEPROMValue value_name, out int value);

    [DllImport(LibFtdi, EntryPoint = "ftdi_set_eeprom_value", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_eeprom_value(ref LibFtdiContext ftdi,
        FtdiEEPROMValue value_name, int value);

    [DllImport(LibFtdi, EntryPoint = "ftdi_get_eeprom_buf", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_get_eeprom_buf(ref LibFtdiContext ftdi,
        byte[] buf, int size);

    [DllImport(LibFtdi, EntryPoint = "ftdi_set_eeprom_buf", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_set_eeprom_buf(ref LibFtdiContext ftdi,
        byte[] buf, int size);

    /// <summary>
    /// This fills only the raw image in the context; ftdi_get_eeprom_value reflects it only after
    /// ftdi_eeprom_decode has run.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_read_eeprom", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_eeprom(ref LibFtdiContext ftdi);

    [DllImport(LibFtdi, EntryPoint = "ftdi_read_chipid", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_chipid(ref LibFtdiContext ftdi,
        out FtdiChipType chipid);

    [DllImport(LibFtdi, EntryPoint = "ftdi_write_eeprom", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_write_eeprom(ref LibFtdiContext ftdi);

    [DllImport(LibFtdi, EntryPoint = "ftdi_erase_eeprom", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_erase_eeprom(ref LibFtdiContext ftdi);

    /// <summary>
    /// Locations are addressed as 16-bit words, and each call moves one word.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_read_eeprom_location", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_read_eeprom_location(ref LibFtdiContext ftdi,
        int eeprom_addr, out ushort eeprom_val);

    [DllImport(LibFtdi, EntryPoint = "ftdi_write_eeprom_location", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ftdi_write_eeprom_location(ref LibFtdiContext ftdi,
        int eeprom_addr, ushort eeprom_val);

    /// <summary>
    /// The return is declared as IntPtr rather than string so the marshaler does not free the
    /// library's own error text. Read it with Marshal.PtrToStringAnsi and leave the memory alone.
    /// It describes the last error recorded on this context.
    /// </summary>
    [DllImport(LibFtdi, EntryPoint = "ftdi_get_error_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ftdi_get_error_string(ref LibFtdiContext ftdi);

    /// <summary>
    ///     Registers the resolver that loads the native libraries required for operation
    /// </summary>
    static LibFtdiMethods() 
    {
        // Because the class has an explicit static constructor, this runs before the first import
        // is called. SetDllImportResolver throws if the assembly already has a resolver, so this
        // must stay the assembly's only registration.
        NativeLibrary.SetDllImportResolver(typeof(LibFtdiMethods).Assembly, ResolveNativeLibs); 
    }

    /// <summary>
    /// This constant is both the DllImport library name and the name the resolver matches, so
    /// changing it changes both at once.
    /// </summary>
    private const string LibFtdi = "libftdi1";

    static IntPtr ResolveNativeLibs(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning IntPtr.Zero sends any other library name back to the runtime's default
        // probing.
        if(!libraryName.Equals("libftdi1") && !libraryName.Equals("libusb-1.0")) 
        {
            return IntPtr.Zero;
        }

        // Native libraries are looked up beside the application under libFTDI/<platform>/native,
        // not on the system search path.
        string baseDir = AppContext.BaseDirectory;
        string libPath;

        if (libraryName.Equals(LibFtdi))
        {
            libPath = Path.Combine(baseDir, GetNativeLibPath(LibFtdi));
        }
        else
        {
            libPath = Path.Combine(baseDir, GetNativeLibPath("libusb-1.0"));
        }

        // The extension is appended after combining. For example, "libftdi1" on Linux x64 resolves
        // to baseDir/libFTDI/linux-x64/native/libftdi1.so. On an OS matched by none of the three
        // checks, no extension is added.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            libPath += ".dll";
        } else if (
            RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            libPath += ".so";
        }
        else if (
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            libPath += ".dylib";
        }

        Log.Write(() =>
            $"{nameof(ResolveNativeLibs)}: resolved path for {libraryName}: {libPath}"
        );

        // Checking first yields a DllNotFoundException that names the full probed path;
        // NativeLibrary.Load can still throw for a file that exists but fails to load.
        if(!File.Exists(libPath))
        {
            throw new DllNotFoundException("Native library not found: " + libPath);
        }

        return NativeLibrary.Load(libPath);
    }

    /// <summary>
    /// Returns a path relative to the base directory, without a file extension, chosen from
    /// OSPlatform and OSArchitecture.
    /// </summary>
    private static string GetNativeLibPath(string libName)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (RuntimeInformation.OSArchitecture == Architecture.X64)
            {
                return $"libFTDI/win-x64/native/{libName}";
            }
            else if (RuntimeInformation.OSArchitecture == Architecture.X86)
            {
                return $"libFTDI/win-x64/native/{libName}";
            }
        }
        else if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            Log.Write(() =>
              $"{nameof(GetNativeLibPath)}: Its OSX Arch: {RuntimeInformation.OSArchitecture}"
            );
            // On macOS only Arm64 has a folder of its own; any other architecture falls through to
            // the final return.
            if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
            {
                return $"libFTDI/osx-arm64/native/{libName}";
            }
        }
        else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            if (RuntimeInformation.OSArchitecture == Architecture.X64)
            {
                return $"libFTDI/linux-x64/native/{libName}";
            }
        }

        // Every platform and architecture pair not matched above, for example Linux Arm64, ends up
        // with this path.
        return $"libFTDI/win-x64/native/{libName}";
    }
}
