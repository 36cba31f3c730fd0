/*
 * Sets the hostname from the configured device name, and builds a SystemSettings snapshot from the
 * current hostname, serial number and firmware version.
 */
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using System.Runtime.InteropServices;

namespace SolbeLor.Embedded.SystemConfiguration.Settings;

internal static class SystemSettings
{
    internal static void Write(Helper.Configuration.Models.SystemSettings config)
    {
        // On any platform other than Linux, Write returns without changing anything.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return;

        DeviceInformation.SetHostname(config.DeviceName);
    }

    internal static Helper.Configuration.Models.SystemSettings Read(string description)
    {
        string rawHostname = DeviceInformation.GetHostname();

        string actualName;
        // Placeholder hostnames become an empty device name; for example "(none)", or any name
        // containing "INVALID", yields "".
        if (rawHostname.Contains("INVALID") || rawHostname.Contains("(none)"))
        {
            actualName = string.Empty;
        }
        else
        {
            actualName = rawHostname;
        }

        Helper.Configuration.Models.SystemSettings systemSettings = new()
        {
            Description = description,
            DeviceName = actualName,
            SerialNumber = DeviceInformation.GetSerialNumber(),
            FirmwareVersion = DeviceInformation.GetSoftwareVersion()
        };
        return systemSettings;
    }
}
