// Stand-in for IPAddressRange (namespace NetTools) of the IPAddressRange package, which is not served
// here: only the members the gateway validation calls. The network arithmetic is handed on to
// IPNetwork2.
extern alias IPNetworkPackage;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using IPNetwork2 = IPNetworkPackage::System.Net.IPNetwork;

namespace NetTools;

/// <summary>
/// The range of addresses of one network, from its first (network) to its last (broadcast) address.
/// </summary>
public class IPAddressRange
{
    private readonly IPNetwork2 network;

    private IPAddressRange(IPNetwork2 network)
    {
        this.network = network;
    }

    /// <summary>
    /// First address of the range.
    /// </summary>
    public IPAddress Begin => network.Network;

    /// <summary>
    /// Last address of the range.
    /// </summary>
    public IPAddress End => network.Broadcast ?? network.LastUsable;

    /// <summary>
    /// Reads "address/prefix length" or "address/mask" (IPv4 or IPv6).
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out IPAddressRange? range)
    {
        range = null;
        var parts = text?.Split('/');
        if (parts is not { Length: 2 } || !IPAddress.TryParse(parts[0], out var address))
        {
            return false;
        }

        IPNetwork2? network = null;
        var parsed = byte.TryParse(parts[1], out var prefixLength)
            ? IPNetwork2.TryParse(parts[0], prefixLength, out network)
            : IPAddress.TryParse(parts[1], out var mask) && mask.AddressFamily == address.AddressFamily &&
              IPNetwork2.TryParse(address, mask, out network);
        if (parsed)
        {
            range = new IPAddressRange(network!);
        }

        return parsed;
    }

    /// <summary>
    /// Whether the address lies in the range.
    /// </summary>
    public bool Contains(IPAddress? address) => address is not null && network.Contains(address);

    /// <summary>
    /// The range as "network address/prefix length".
    /// </summary>
    public override string ToString() => $"{network.Network}/{network.Cidr}";
}
