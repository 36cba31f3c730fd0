using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Common;
using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.Embedded.Helper;

/// <summary>
/// Facts of the board: identity from the files of the variables folder, host name, kernel, CPU and
/// disks. A value that cannot be read gives an empty text (or the default named at the member).
/// </summary>
public static partial class DeviceInformation
{
    private const string NotAvailable = "N/A";

    /// <summary>
    /// Serial number of the device.
    /// </summary>
    public static string GetSerialNumber() => FileAccess.ReadSerial();

    /// <summary>
    /// Version of the software image.
    /// </summary>
    public static string GetSoftwareVersion() => ReadText(CommonBodeDefinitions.ImageVersionFile);

    /// <summary>
    /// Device type of the board; the Bode 500 if the device type file is missing.
    /// </summary>
    public static DeviceType GetBoardDeviceType() =>
        Enum.TryParse<DeviceType>(GetBoardDeviceTypeName(), out var deviceType) ? deviceType : DeviceType.Unknown;

    /// <summary>
    /// Device type of the board as shown to the user, e.g. "Bode 500".
    /// </summary>
    public static string GetBoardDeviceTypeFriendlyName() => NameNumberBoundary().Replace(GetBoardDeviceTypeName(), " ");

    /// <summary>
    /// Port of the management host; the default port if the file is missing.
    /// </summary>
    public static int GetManagementPort() =>
        int.TryParse(ReadText(CommonBodeDefinitions.ManagementPortFile), out var port) ? port : CommonBodeDefinitions.DefaultManagementPort;

    /// <summary>
    /// Serial number the USB network gadget reports.
    /// </summary>
    public static string GetUsbGadgetStringFromFile() => ReadText(CommonBodeDefinitions.PathToUsbNetSerialnumber);

    /// <summary>
    /// Build date of a program, from its build date file; <see cref="DateTime.MinValue"/> if unknown.
    /// </summary>
    public static DateTime GetBuildDate(string buildDateFile) =>
        DateTime.TryParse(ReadText(buildDateFile), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : DateTime.MinValue;

    /// <summary>
    /// Kernel version and build (as <c>uname -v</c> prints it).
    /// </summary>
    public static string GetKernelVersion() => ReadText("/proc/sys/kernel/version");

    /// <summary>
    /// Kernel, compiler and build of the running system.
    /// </summary>
    public static string GetProcVersion() => ReadText("/proc/version");

    public static string GetCpuCore0Frequency() => GetCpuCoreFrequency(0);

    public static string GetCpuCore1Frequency() => GetCpuCoreFrequency(1);

    public static string GetCpuCore2Frequency() => GetCpuCoreFrequency(2);

    public static string GetCpuCore3Frequency() => GetCpuCoreFrequency(3);

    /// <summary>
    /// Used space of the file system mounted at the path, e.g. "1.2 GB (45%)".
    /// </summary>
    public static string GetUsedDiskSpace(string mountPoint)
    {
        try
        {
            var drive = new DriveInfo(mountPoint);
            var used = drive.TotalSize - drive.TotalFreeSpace;
            return $"{FormatSize(used)}B ({(drive.TotalSize == 0 ? 0 : used * 100 / drive.TotalSize)}%)";
        }
        catch (Exception exp) when (exp is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return NotAvailable;
        }
    }

    #region Host name

    /// <summary>
    /// Host name of the device.
    /// </summary>
    public static string GetHostname() => Dns.GetHostName();

    /// <summary>
    /// Sets the host name of the device, now and for the next start.
    /// </summary>
    public static void SetHostname(string? hostname)
    {
        if (string.IsNullOrEmpty(hostname))
        {
            return;
        }

        File.WriteAllText(Path.Combine(CommonBodeDefinitions.PathToEtcFolder, "hostname"), hostname + "\n");
        Shell.Ash($"hostname '{hostname}'");
    }

    /// <summary>
    /// Sets the factory host name: device type and serial number, e.g. "Bode500-123456".
    /// </summary>
    public static void ResetHostname()
    {
        SetHostname($"{CommonBode500Definitions.Bode500DeviceType}-{GetSerialNumber()}");
    }

    #endregion

    private static string GetBoardDeviceTypeName()
    {
        var name = ReadText(CommonBodeDefinitions.DeviceTypeFile);
        return name.Length == 0 ? CommonBode500Definitions.Bode500DeviceType : name;
    }

    /// <summary>
    /// Current frequency of a CPU core, e.g. "1200 MHz".
    /// </summary>
    private static string GetCpuCoreFrequency(int core)
    {
        var kiloHertz = ReadText($"/sys/devices/system/cpu/cpu{core}/cpufreq/scaling_cur_freq");
        return long.TryParse(kiloHertz, out var value) ? $"{value / 1000} MHz" : NotAvailable;
    }

    private static string FormatSize(long bytes)
    {
        string[] prefixes = [" ", " k", " M", " G", " T"];
        double size = bytes;
        var prefix = 0;
        while (size >= 1024 && prefix < prefixes.Length - 1)
        {
            size /= 1024;
            prefix++;
        }

        return size.ToString("0.#", CultureInfo.InvariantCulture) + prefixes[prefix];
    }

    /// <summary>
    /// The trimmed text of the file; empty if it cannot be read.
    /// </summary>
    internal static string ReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
        catch (Exception exp) when (exp is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    [GeneratedRegex("(?<=[A-Za-z])(?=[0-9])")]
    private static partial Regex NameNumberBoundary();
}
