using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace SolbeLor.FtdiDevice.FtdiWin;

/// <summary>
/// The FTDI device on Windows: the same driver calls as on Linux, served by the Windows driver
/// library ftd2xx.dll instead of libftd2xx.so.
/// </summary>
internal class FtdiWin : FtdiLinux
{
    static FtdiWin()
    {
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
            name == "libftd2xx.so" ? NativeLibrary.Load("ftd2xx.dll") : IntPtr.Zero;
    }
}
