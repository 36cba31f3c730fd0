namespace SolbeLor.Embedded.Helper.Configuration.Helper;

/// <summary>
/// How an interface gets its IPv6 address. The member name is written to the settings file.
/// None leaves IPv6 of the interface unconfigured (USB), Disabled switches it off.
/// </summary>
public enum InterfaceModeIpv6
{
    AutoConfiguration,
    Dhcp,
    Static,
    Disabled,
    None
}
