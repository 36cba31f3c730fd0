namespace SolbeLor.Embedded.Helper.Configuration.Helper;

/// <summary>
/// How an interface gets its IPv4 address. The member name is written to the settings file.
/// </summary>
public enum InterfaceModeIpv4
{
    Dhcp,
    Static
}
