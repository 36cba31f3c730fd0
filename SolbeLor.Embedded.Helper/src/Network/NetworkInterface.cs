namespace SolbeLor.Embedded.Helper.Network;

/// <summary>
/// The network interfaces of the board; each has two names of the same value.
/// </summary>
public enum NetworkInterface
{
    Eth0 = 0,
    Usb0 = 1,

    Ethernet = Eth0,
    Usb = Usb0
}

public enum NetworkProtocol
{
    Ipv4,
    Ipv6
}
