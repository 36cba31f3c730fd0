/*
 * Holds the string keys and names shared by discovery. The first group keys TXT records and
 * AdditionalInformation entries, and the next holds the service types announced. Then come the
 * SCPI identification keys and the bode.usb prefix that GetDeviceConnectionType looks for in
 * adapter DNS suffixes.
 */
namespace SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;

public static class DiscoveryConstants
{
    public static string TxtVersion { get; } = "txtversion";
    public static string Name { get; } = "name";
    public static string Type { get; } = "type";
    public static string VendorId { get; } = "vendorId";
    public static string ProductId { get; } = "productId";
    public static string FirmwareVersion { get; } = "firmwareVersion";
    public static string ProtocolSchema { get; } = "protocolSchema";
    public static string IsInUse { get; } = "isInUse";
    public static string CurrentUser { get; } = "currentUser";
    public static string Description { get; } = "description";
    public static string Color { get; } = "color";

    /// <summary>
    /// These follow the _service._tcp naming used by DNS service discovery.
    /// </summary>
    public static string BodeServiceName { get; } = "_bode._tcp";
    public static string HttpServiceName { get; } = "_http._tcp";
    public static string HttpsServiceName { get; } = "_https._tcp";
    public static string ScpiServiceName { get; } = "_scpi-raw._tcp";

    public static string Manufacturer { get; } = "Manufacturer";
    public static string Model { get; } = "Model";
    public static string SerialNumber { get; } = "SerialNumber";

    public static string Address { get; } = "Address";

    public static string BodeDnsSuffixHeader { get; } = "bode.usb";
}
