using SolbeLor.Embedded.Helper.Configuration.Models;
using System.Runtime.InteropServices;
using System.Threading;

namespace SolbeLor.Embedded.Helper;

public class WatchdogHelper
{
    /// <summary>
    /// These bind straight to libc; every call returns -1 on failure with errno kept for
    /// Marshal.GetLastWin32Error, and the helpers below ignore those results.
    /// </summary>
    [DllImport("libc.so.6", EntryPoint = "open", SetLastError = true)]
    private static extern int Open(string fileName, int mode);

    [DllImport("libc.so.6", EntryPoint = "close", SetLastError = true)]
    private static extern int Close(int handle);

    [DllImport("libc.so.6", EntryPoint = "write", SetLastError = true)]
    private static extern int Write(int handle, byte[] data, int length);

    [DllImport("libc.so.6", EntryPoint = "ioctl", SetLastError = true)]
    private static extern int Ioctl(int fd, UInt32 request, int data);

    [DllImport("libc.so.6", EntryPoint = "ioctl", SetLastError = true)]
    private static extern int IoctlRef(int fd, UInt32 request, ref int data);

    /// <summary>
    /// Request code for the watchdog set-timeout ioctl; the kernel takes the value in seconds.
    /// </summary>
    private static readonly UInt32 WdiocSettimeout = 0xC0045706;
    private static readonly int OpenReadWrite = 2;
    private static readonly string WatchdogDevice = "/dev/watchdog";
    private static readonly int DefaultTimeoutTime = 60;
    /// <summary>
    /// The feed interval must stay below the device timeout, e.g. feeding every 50 s against a 60 s
    /// timeout leaves 10 s to spare.
    /// </summary>
    private static readonly int DefaultTriggerTime = 50;

    /// <summary>
    /// Open watchdog
    /// </summary>
    /// <returns></returns>
    public static int OpenWatchdog()
    {
        // Opening the device starts the hardware timer, so from here on it has to be fed or the
        // device resets.
        int fd = Open(WatchdogDevice, OpenReadWrite);
        return fd;
    }

    /// <summary>
    /// Close watchdog
    /// </summary>
    /// <param name="fd"></param>
    /// <returns></returns>
    public static int CloseWatchdog(int fd)
    {
        // Writing 'V' just before close asks the driver to stop the timer instead of resetting;
        // without it, closing the handle can still end in a reboot.
        Write(fd, GetCharacter('V'), 1);    // write watchdog magigc close
        Close(fd);                          // close watchdog handle
        return 0;
    }

    /// <summary>
    /// trigger watchdog for 50 second 
    /// </summary>
    /// <param name="fd"></param>
    /// <returns></returns>
    public static int TriggerWatchdog(int fd)
    {
        // Any byte feeds the watchdog; 'V' is avoided because it is the magic close character.
        Write(fd, GetCharacter('X'), 1);    // write watchdog magigc trigger
        // This blocks the calling thread for the whole interval, so it must run on a thread set
        // aside for the watchdog.
        SleepSec(DefaultTriggerTime);       // for trigger watchdog dic sample 50 sec
        return 0;
    }

    /// <summary>
    /// Trigger watchdog for 50 second - debug mode with console output 
    /// </summary>
    /// <param name="fd"></param>
    /// <returns></returns>
    public static int TriggerDebugWatchdog(int fd)
    {
        Write(fd, GetCharacter('X'), 1);        // write watchdog magigc trigger
        SleepSecDebug(DefaultTriggerTime);      // for trigger watchdog dic sample 50 sec
        return 0;
    }

    public static int SetNewWatchdogTimeout(int fd, int timeout = 0)
    {
        // Zero means the 60 s default, so a timeout of 0 can never be requested through this
        // method.
        int timeoutValue = (timeout == 0) ? DefaultTimeoutTime : timeout;
        int ret = IoctlRef(fd, WdiocSettimeout, ref timeoutValue);
        return ret;
    }

    public static void TestWatchdog()
    {
        int fd = Open(WatchdogDevice, OpenReadWrite);
        SleepSecDebug(50);                  // for test - 50 sec 'X'
        Write(fd, GetCharacter('X'), 1);    // for test - 50 sec 'X'
        SleepSecDebug(50);
        Write(fd, GetCharacter('X'), 1);    // for test - 50 sec 'X'
        SleepSecDebug(50);
        Write(fd, GetCharacter('X'), 1);    // for test - 50 sec 'X'
        SleepSecDebug(50);
        Write(fd, GetCharacter('V'), 1);    // write watchdog magic close
        Close(fd);

        CountSeconds();
    }

    public static void Test2Watchdog()
    {
        int fd = Open(WatchdogDevice, OpenReadWrite);
        // A 40 s timeout with 50 s between feeds is expected to let the watchdog expire before the
        // first 'X'.
        SetNewWatchdogTimeout(fd, 40);
        SleepSecDebug(50);                  // for test - 50 sec 'X'
        Write(fd, GetCharacter('X'), 1);    // for test - 50 sec 'X'
        SleepSecDebug(50);
        Write(fd, GetCharacter('X'), 1);    // for test - 50 sec 'X'
        SleepSecDebug(50);
        Write(fd, GetCharacter('X'), 1);    // for test - 50 sec 'X'
        SleepSecDebug(50);
        Write(fd, GetCharacter('V'), 1);    // write watchdog magic close
        Close(fd);

        CountSeconds();
    }

    // helpers --------------------------------------------------
    private static byte[] GetCharacter(char c)
    {
        // Convert.ToByte throws for characters above 255; only ASCII is passed here.
        return [Convert.ToByte(c)];
    }

    /// <summary>
    /// Wartezeit in sekunden
    /// </summary>
    /// <param name="second"></param>
    private static void SleepSec(int second)
    {
        Thread.Sleep(1000 * second);
    }

    /// <summary>
    /// Wartezeit in sekunden, Debug Modus
    /// </summary>
    /// <param name="second"></param>
    private static void SleepSecDebug(int second)
    {
        for (int i = 0; i < second; i++)
        {
            Thread.Sleep(1000);
            Console.Write(".");
        }
        Console.WriteLine();
    }

    private static void CountSeconds()
    {
        int i = 0;
        while (true)
        {
            Thread.Sleep(1000);
            Console.Write($"{i}");
            Console.CursorLeft = 0;
            i++;
        }
    }
}
