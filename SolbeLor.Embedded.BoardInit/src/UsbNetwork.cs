using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Network;
using SolbeLor.Tools.Common.Logging;
using Properties = SolbeLor.Embedded.Helper.Properties;
using IpSettings = SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;

namespace SolbeLor.Embedded.BoardInit;

/// <summary>
/// This class implements the handling of the network setting for the USB 0 interface.
/// </summary>
internal static class UsbNetwork
{
    /// <summary>
    /// This method changes the network configuration of the USB 0 network interface.
    /// </summary>
    /// <param name="bode500Ip">The bode ip4 address.</param>
    /// <param name="pcIp">The network gateway for the used interface.</param>
    /// <param name="subnetMask">The subnet mask for the interface.</param>
    internal static void ChangeUsbIpSettings(string bode500Ip, string pcIp, string subnetMask)
    {
        // Set the values ...
        IpSettings.Ipv4Settings settings = UsbIpSettingsContainer.Settings;

        // The PC address is used as the default gateway of the USB interface.
        settings.Ip = bode500Ip;
        settings.DefaultGateway = pcIp;
        settings.SubnetMask = subnetMask;
        // DNS entries are cleared, so the USB link never hands out name servers.
        settings.DnsAddress1 = string.Empty;
        settings.DnsAddress2 = string.Empty;

        // ... and write the data into the json file.
        UsbIpSettingsContainer.Serialize(settings, false);
    }

    /// <summary>
    /// This method compares the ip 4 settings of the settings.json with the one from the settings-usb.json and overrides
    /// if required the settings.json. The network maintenance script will be executed after this action.
    /// </summary>
    internal static void CheckAndReconfigureIpSettings(bool restartInterface)
    {
        // Here we get the configuration as stored in settings.json. For USB this is the ip-4 setting only.
        Settings currentSettings = SettingsContainer.Deserialize(false);

        // The settings read above are overwritten with the USB values whether or not they differ,
        // and the OS-level reconfiguration runs either way.
        Log.Write(() => Properties.Resources.UsbReconfigure_Header);

        // The values from settings-usb-ip.json have priority so overwrite.
        currentSettings.UsbConfiguration.Ipv4Settings = UsbIpSettingsContainer.Settings;

        // This is logged on every call, even when nothing actually changed.
        Log.Write(() => string.Format(Properties.Resources.UsbReconfigure_ReconfigureRequired, currentSettings.UsbConfiguration.Ipv4Settings.Ip, currentSettings.UsbConfiguration.Ipv4Settings.SubnetMask));

        // Save updated file into settings.json
        SettingsContainer.Serialize(currentSettings, false);

        // Reconfigure network on OS-level
        NetworkSettingsHelper.ReconfigureAfterStaticUsb0IpChange(currentSettings.UsbConfiguration.Ipv4Settings, restartInterface);
    }
}
