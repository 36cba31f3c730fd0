/*
 * Applies and reads IPv4 and IPv6 settings for the Ethernet and USB interfaces through
 * NetworkSettingsHelper. WriteInterfaceSettings writes IPv4, then IPv6, then restarts the
 * interface. The read methods refresh a static per-interface cache and copy the requested
 * protocol's values out of it.
 */
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Network;
using NetworkInterface = SolbeLor.Embedded.Helper.Network.NetworkInterface;
using IpSettings = SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;

namespace SolbeLor.Embedded.SystemConfiguration.Settings;

internal static class NetworkSettings
{
    internal static void WriteInterfaceSettings(InterfaceSettings settings, NetworkInterface networkInterface)
    {
        WriteIpv4(settings.Ipv4Settings, networkInterface);
        WriteIpv6(settings.Ipv6Settings, networkInterface);

        // The restart comes last so that both protocols' settings are in place when the interface
        // comes back up.
        NetworkSettingsHelper.RestartNetworkInterface(networkInterface);
    }

    internal static void WriteIpv4(IpSettings.Ipv4Settings config, NetworkInterface networkInterface)
    {
        NetworkSettingsHelper.SetInterfaceModeIpv4(config, networkInterface);
        NetworkSettingsHelper.SetIpAddressIpv4(config, networkInterface);
        NetworkSettingsHelper.SetDefaultGatewayIpv4(config, networkInterface);
        // DNS setup takes neither the interface nor the config, unlike the three calls above.
        NetworkSettingsHelper.SetDnsAddressIpv4();
        // Only the USB interface also gets its network scripts reconfigured.
        if (networkInterface.Equals(NetworkInterface.Usb))
            NetworkSettingsHelper.ReconfigureUsb0NetworkScripts(config, true);
    }

    internal static void WriteIpv6(IpSettings.Ipv6Settings config, NetworkInterface networkInterface)
    {
        // IPv6 sets the address before the mode, the reverse of the IPv4 order.
        NetworkSettingsHelper.SetIpAddressIpv6(config, networkInterface);
        NetworkSettingsHelper.SetInterfaceModeIpv6(config, networkInterface);
        NetworkSettingsHelper.SetDefaultGatewayIpv6(config, networkInterface);
    }
    internal static IpSettings.Ipv4Settings ReadIpv4(NetworkInterface networkInterface)
    {
        // The helper receives the cache and its return value replaces it, so later reads of either
        // protocol see the refreshed dictionary.
        InterfaceSettings = NetworkSettingsHelper.GetNetworkConfiguration(networkInterface, NetworkProtocol.Ipv4, InterfaceSettings);

        // A new settings object is built from the cached entry so the caller does not receive the
        // cached instance itself.
        IpSettings.Ipv4Settings settings = new()
        {
            DefaultGateway = InterfaceSettings[networkInterface].Ipv4Settings.DefaultGateway,
            DnsAddress1 =  InterfaceSettings[networkInterface].Ipv4Settings.DnsAddress1,
            DnsAddress2 =  InterfaceSettings[networkInterface].Ipv4Settings.DnsAddress2,
            Ip =  InterfaceSettings[networkInterface].Ipv4Settings.Ip,
            Mode = InterfaceSettings[networkInterface].Ipv4Settings.Mode,
            SubnetMask =  InterfaceSettings[networkInterface].Ipv4Settings.SubnetMask
        };
        return settings;
    }
    internal static IpSettings.Ipv6Settings ReadIpv6(NetworkInterface networkInterface)
    {
        InterfaceSettings = NetworkSettingsHelper.GetNetworkConfiguration(networkInterface, NetworkProtocol.Ipv6, InterfaceSettings);
     
        IpSettings.Ipv6Settings settings = new()
        {
            DefaultGateway = InterfaceSettings[networkInterface].Ipv6Settings.DefaultGateway,
            DnsAddress1 = InterfaceSettings[networkInterface].Ipv6Settings.DnsAddress1,
            DnsAddress2 =  InterfaceSettings[networkInterface].Ipv6Settings.DnsAddress2,
            Ip = InterfaceSettings[networkInterface].Ipv6Settings.Ip,
            Mode = InterfaceSettings[networkInterface].Ipv6Settings.Mode,
            SubnetMask = InterfaceSettings[networkInterface].Ipv6Settings.SubnetMask
        };
        return settings;
    }
    /// <summary>
    /// Starts with a default entry for both interfaces; being static, it is shared by all callers.
    /// </summary>
    private static Dictionary<NetworkInterface, InterfaceSettings> InterfaceSettings { get; set; } = new()
    {
        { NetworkInterface.Ethernet, new InterfaceSettings() },
        { NetworkInterface.Usb, new InterfaceSettings() }
    };
}
