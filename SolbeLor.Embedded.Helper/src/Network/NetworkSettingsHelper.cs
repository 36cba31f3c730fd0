using System.Net;
using System.Net.Sockets;
using System.Numerics;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Common;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Tools.Common.Logging;
using SystemNetworkInterface = System.Net.NetworkInformation.NetworkInterface;

namespace SolbeLor.Embedded.Helper.Network;

/// <summary>
/// Network configuration of the board: the interface stanzas (interfaces(5) format) of the ifupdown
/// configuration file, the name servers, and the DHCP server that gives the PC on the USB link its
/// address. The settings take effect when the interface is restarted.
/// </summary>
public static class NetworkSettingsHelper
{
    private const string Ipv4Family = "inet";
    private const string Ipv6Family = "inet6";
    private const string UdhcpdPidFile = "/var/run/udhcpd.pid";

    #region IPv4

    public static void SetInterfaceModeIpv4(Ipv4Settings config, NetworkInterface networkInterface)
    {
        UpdateStanza(networkInterface, Ipv4Family, stanza =>
        {
            stanza.Method = config.Mode == InterfaceModeIpv4.Dhcp ? "dhcp" : "static";
            if (config.Mode == InterfaceModeIpv4.Dhcp)
            {
                stanza.Options.Clear();
            }
        });
    }

    public static void SetIpAddressIpv4(Ipv4Settings config, NetworkInterface networkInterface)
    {
        UpdateStanza(networkInterface, Ipv4Family, stanza =>
        {
            if (stanza.Method != "static") return;
            SetOption(stanza, "address", config.Ip);
            SetOption(stanza, "netmask", config.SubnetMask);
        });
    }

    public static void SetDefaultGatewayIpv4(Ipv4Settings config, NetworkInterface networkInterface)
    {
        UpdateStanza(networkInterface, Ipv4Family, stanza =>
        {
            if (stanza.Method != "static") return;
            SetOption(stanza, "gateway", config.DefaultGateway);
        });
    }

    /// <summary>
    /// Writes the name servers of a static Ethernet configuration; under DHCP the DHCP client writes them.
    /// </summary>
    public static void SetDnsAddressIpv4()
    {
        var config = SettingsContainer.Deserialize().EthernetConfiguration.Ipv4Settings;
        if (config.Mode != InterfaceModeIpv4.Static) return;

        var nameServers = new[] { config.DnsAddress1, config.DnsAddress2 }.Where(a => !string.IsNullOrEmpty(a));
        File.WriteAllLines(CommonBodeDefinitions.ResolvConfigFile, nameServers.Select(a => $"nameserver {a}"));
    }

    #endregion

    #region IPv6

    /// <summary>
    /// None leaves IPv6 of the interface unconfigured; Disabled switches it off.
    /// </summary>
    public static void SetInterfaceModeIpv6(Ipv6Settings config, NetworkInterface networkInterface)
    {
        var name = InterfaceName(networkInterface);
        UpdateStanza(networkInterface, Ipv6Family, stanza =>
        {
            stanza.Method = config.Mode switch
            {
                InterfaceModeIpv6.AutoConfiguration => "auto",
                InterfaceModeIpv6.Dhcp => "dhcp",
                InterfaceModeIpv6.Static => "static",
                _ => "manual"
            };
            if (config.Mode != InterfaceModeIpv6.Static)
            {
                stanza.Options.Clear();
            }

            SetOption(stanza, "pre-up", $"sysctl -w net.ipv6.conf.{name}.disable_ipv6={(config.Mode == InterfaceModeIpv6.Disabled ? 1 : 0)}");
        }, config.Mode == InterfaceModeIpv6.None);
    }

    /// <summary>
    /// Written whatever the mode, which is set after it; setting a mode other than Static drops it.
    /// </summary>
    public static void SetIpAddressIpv6(Ipv6Settings config, NetworkInterface networkInterface)
    {
        UpdateStanza(networkInterface, Ipv6Family, stanza =>
        {
            SetOption(stanza, "address", config.Ip);
            SetOption(stanza, "netmask", IPAddress.TryParse(config.SubnetMask, out var mask) ? PrefixLength(mask).ToString() : null);
        });
    }

    /// <summary>
    /// Set after the mode: under None the interface keeps no IPv6 stanza.
    /// </summary>
    public static void SetDefaultGatewayIpv6(Ipv6Settings config, NetworkInterface networkInterface)
    {
        UpdateStanza(networkInterface, Ipv6Family, stanza =>
        {
            if (stanza.Method != "static") return;
            SetOption(stanza, "gateway", config.DefaultGateway);
        }, config.Mode == InterfaceModeIpv6.None);
    }

    #endregion

    #region Interfaces

    public static void RestartNetworkInterface(NetworkInterface networkInterface)
    {
        var name = InterfaceName(networkInterface);
        var file = CommonBodeDefinitions.IfUpDownConfigFile;
        var result = Shell.Ash($"ifdown -i {file} {name}; ifup -i {file} {name}");
        Log.Write(() => $"Restart {name}: {result.ExitCode} {result.ErrorOutput}", "Configuration",
            result.ExitCode == 0 ? LogLevel.Info : LogLevel.Error);
    }

    /// <summary>
    /// Writes the DHCP server configuration of the USB link: the PC (the gateway of the USB
    /// settings) gets its address from the device.
    /// </summary>
    /// <param name="config">The IPv4 settings of the USB interface</param>
    /// <param name="restartDhcpServer">Restarts the DHCP server with the new configuration</param>
    public static void ReconfigureUsb0NetworkScripts(Ipv4Settings config, bool restartDhcpServer)
    {
        File.WriteAllLines(CommonBodeDefinitions.PathToUdhcpdConfigFile,
        [
            $"start {config.DefaultGateway}",
            $"end {config.DefaultGateway}",
            $"interface {InterfaceName(NetworkInterface.Usb0)}",
            "max_leases 1",
            $"pidfile {UdhcpdPidFile}",
            $"option subnet {config.SubnetMask}"
        ]);

        if (restartDhcpServer)
        {
            Shell.Ash($"[ -f {UdhcpdPidFile} ] && kill $(cat {UdhcpdPidFile}); udhcpd {CommonBodeDefinitions.PathToUdhcpdConfigFile}");
        }
    }

    /// <summary>
    /// Configures the USB interface with its static address and the DHCP server for the PC.
    /// </summary>
    public static void ReconfigureAfterStaticUsb0IpChange(Ipv4Settings config, bool restartInterface)
    {
        SetInterfaceModeIpv4(config, NetworkInterface.Usb0);
        SetIpAddressIpv4(config, NetworkInterface.Usb0);
        ReconfigureUsb0NetworkScripts(config, restartInterface);
        if (restartInterface)
        {
            RestartNetworkInterface(NetworkInterface.Usb0);
        }
    }

    /// <summary>
    /// Reads the configuration of the interface as it is: the mode from the configuration file, the
    /// addresses from the running system.
    /// </summary>
    /// <returns>A copy of the given settings with the read protocol of the interface replaced</returns>
    public static Dictionary<NetworkInterface, InterfaceSettings> GetNetworkConfiguration(NetworkInterface networkInterface,
        NetworkProtocol protocol, Dictionary<NetworkInterface, InterfaceSettings> settings)
    {
        var result = new Dictionary<NetworkInterface, InterfaceSettings>(settings);
        var current = result.TryGetValue(networkInterface, out var known) ? known : new InterfaceSettings();
        var name = InterfaceName(networkInterface);
        var properties = SystemNetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name)?.GetIPProperties();
        var method = ReadInterfacesFile().OfType<Stanza>()
            .FirstOrDefault(s => s.Name == name && s.Family == (protocol == NetworkProtocol.Ipv4 ? Ipv4Family : Ipv6Family))?.Method;
        var family = protocol == NetworkProtocol.Ipv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
        var address = properties?.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == family && !a.Address.IsIPv6LinkLocal);
        var gateway = properties?.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == family)?.Address.ToString() ?? string.Empty;
        var nameServers = properties?.DnsAddresses.Where(a => a.AddressFamily == family).Select(a => a.ToString()).ToArray() ?? [];

        var updated = new InterfaceSettings { Ipv4Settings = current.Ipv4Settings, Ipv6Settings = current.Ipv6Settings };
        if (protocol == NetworkProtocol.Ipv4)
        {
            updated.Ipv4Settings = new Ipv4Settings
            {
                Mode = method switch { "dhcp" => InterfaceModeIpv4.Dhcp, "static" => InterfaceModeIpv4.Static, _ => current.Ipv4Settings.Mode },
                Ip = address?.Address.ToString() ?? string.Empty,
                SubnetMask = address?.IPv4Mask.ToString() ?? string.Empty,
                DefaultGateway = gateway,
                DnsAddress1 = nameServers.ElementAtOrDefault(0) ?? string.Empty,
                DnsAddress2 = nameServers.ElementAtOrDefault(1) ?? string.Empty
            };
        }
        else
        {
            updated.Ipv6Settings = new Ipv6Settings
            {
                Mode = method switch
                {
                    "auto" => InterfaceModeIpv6.AutoConfiguration,
                    "dhcp" => InterfaceModeIpv6.Dhcp,
                    "static" => InterfaceModeIpv6.Static,
                    "manual" => InterfaceModeIpv6.Disabled,
                    _ => InterfaceModeIpv6.None
                },
                Ip = address?.Address.ToString() ?? string.Empty,
                SubnetMask = address is null ? string.Empty : Ipv6Mask(address.PrefixLength).ToString(),
                DefaultGateway = gateway,
                DnsAddress1 = nameServers.ElementAtOrDefault(0) ?? string.Empty,
                DnsAddress2 = nameServers.ElementAtOrDefault(1) ?? string.Empty
            };
        }

        result[networkInterface] = updated;
        return result;
    }

    #endregion

    #region Configuration file

    /// <summary>
    /// One "iface NAME FAMILY METHOD" stanza with its option lines.
    /// </summary>
    private sealed class Stanza(string name, string family, string method)
    {
        public string Name { get; } = name;
        public string Family { get; } = family;
        public string Method { get; set; } = method;
        public List<(string Key, string Value)> Options { get; } = [];
    }

    private static string InterfaceName(NetworkInterface networkInterface) =>
        networkInterface == NetworkInterface.Usb0 ? "usb0" : "eth0";

    private static void SetOption(Stanza stanza, string key, string? value)
    {
        stanza.Options.RemoveAll(o => o.Key == key);
        if (!string.IsNullOrEmpty(value))
        {
            stanza.Options.Add((key, value));
        }
    }

    /// <summary>
    /// Changes the stanza of the interface and protocol (added if missing, with an auto line), or
    /// removes it, and writes the file.
    /// </summary>
    private static void UpdateStanza(NetworkInterface networkInterface, string family, Action<Stanza> update, bool remove = false)
    {
        var name = InterfaceName(networkInterface);
        var items = ReadInterfacesFile();
        var stanza = items.OfType<Stanza>().FirstOrDefault(s => s.Name == name && s.Family == family);
        if (remove)
        {
            if (stanza is not null) items.Remove(stanza);
        }
        else
        {
            if (stanza is null)
            {
                if (!items.OfType<string>().Any(l => l.Trim() == $"auto {name}"))
                {
                    items.Add($"auto {name}");
                }

                stanza = new Stanza(name, family, "manual");
                items.Add(stanza);
            }

            update(stanza);
        }

        File.WriteAllLines(CommonBodeDefinitions.IfUpDownConfigFile, items.SelectMany(item => item is Stanza s
            ? new[] { $"iface {s.Name} {s.Family} {s.Method}" }.Concat(s.Options.Select(o => $"    {o.Key} {o.Value}"))
            : [(string)item]));
    }

    /// <summary>
    /// The lines of the file: stanzas, and every other line as it is.
    /// </summary>
    private static List<object> ReadInterfacesFile()
    {
        var items = new List<object>();
        if (!File.Exists(CommonBodeDefinitions.IfUpDownConfigFile)) return items;

        Stanza? current = null;
        foreach (var line in File.ReadAllLines(CommonBodeDefinitions.IfUpDownConfigFile))
        {
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words is ["iface", _, _, _, ..])
            {
                current = new Stanza(words[1], words[2], words[3]);
                items.Add(current);
            }
            else if (current is not null && words.Length > 0 && char.IsWhiteSpace(line[0]) && !words[0].StartsWith('#'))
            {
                current.Options.Add((words[0], string.Join(' ', words.Skip(1))));
            }
            else
            {
                current = null;
                items.Add(line);
            }
        }

        return items;
    }

    private static int PrefixLength(IPAddress mask) =>
        mask.GetAddressBytes().Sum(b => BitOperations.PopCount(b));

    private static IPAddress Ipv6Mask(int prefixLength)
    {
        var bytes = new byte[16];
        for (var i = 0; i < prefixLength; i++)
        {
            bytes[i / 8] |= (byte)(0x80 >> (i % 8));
        }

        return new IPAddress(bytes);
    }

    #endregion
}
