using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Common;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.Helper;

/// <summary>
/// MAC addresses in the environment of the boot loader (fw_printenv / fw_setenv), kept in step with
/// the address files on the data flash.
/// </summary>
public static class UbootEnvironmentVariable
{
    /// <summary>
    /// Boot loader variable of the Ethernet MAC address.
    /// </summary>
    private const string Eth0MacAddressVariable = "ethaddr";

    /// <summary>
    /// Boot loader variable of the MAC address of the USB network gadget.
    /// </summary>
    private const string UsbMacAddressVariable = "usbnet_devaddr";

    public static void SetEth0MacAddress(string macAddress) => SetVariable(Eth0MacAddressVariable, macAddress);

    public static void SetUsbMacAddress(string macAddress) => SetVariable(UsbMacAddressVariable, macAddress);

    /// <summary>
    /// An address file on the data flash wins over the boot loader; a missing file (after the data
    /// flash was formatted) is written from the boot loader.
    /// </summary>
    public static void SyncMacAddressesWithFiles()
    {
        Sync(CommonBodeDefinitions.Eth0MacAddressFile, Eth0MacAddressVariable);
        Sync(CommonBodeDefinitions.UsbMacAddressFile, UsbMacAddressVariable);
    }

    private static void Sync(string file, string variable)
    {
        var result = Shell.Ash($"fw_printenv -n {variable}");
        var bootLoaderValue = result.ExitCode == 0 ? result.StandardOutput.Trim() : string.Empty;
        var fileValue = DeviceInformation.ReadText(file);

        if (fileValue.Length > 0 && !fileValue.Equals(bootLoaderValue, StringComparison.OrdinalIgnoreCase))
        {
            SetVariable(variable, fileValue);
        }
        else if (fileValue.Length == 0 && bootLoaderValue.Length > 0)
        {
            File.WriteAllText(file, bootLoaderValue);
            Log.Write(() => $"{file} written from {variable}: {bootLoaderValue}", "Configuration");
        }
    }

    private static void SetVariable(string variable, string value)
    {
        var result = Shell.Ash($"fw_setenv {variable} {value}");
        Log.Write(() => $"fw_setenv {variable} {value}: {result.ExitCode} {result.ErrorOutput}", "Configuration",
            result.ExitCode == 0 ? LogLevel.Info : LogLevel.Error);
    }
}
