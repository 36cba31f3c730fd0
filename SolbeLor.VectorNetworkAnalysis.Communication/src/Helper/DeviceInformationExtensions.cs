using System.Net;
using Makaretu.Dns;
using SolbeLor.BaseCommon;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

/// <summary>
/// Reads how a remote device is reached from the records and properties its discovery attached to
/// its <see cref="DeviceInformation"/>.
/// </summary>
public static class DeviceInformationExtensions
{
    /// <summary>
    /// The IPv4 address of the device, else its IPv6 address.
    /// </summary>
    public static IPAddress GetDeviceIpAddress(this DeviceInformation device) =>
        device.AdditionalData.OfType<ARecord>().Select(r => r.Address).FirstOrDefault()
        ?? device.AdditionalData.OfType<AAAARecord>().Select(r => r.Address).First();

    /// <summary>
    /// The port of the management hub, as the service record gives it.
    /// </summary>
    public static ushort GetDeviceManagementHubPort(this DeviceInformation device) =>
        device.AdditionalData.OfType<SRVRecord>().First().Port;

    /// <summary>
    /// "http" or "https".
    /// </summary>
    public static string GetDeviceProtocolSchema(this DeviceInformation device) =>
        device.AdditionalInformation[DiscoveryConstants.ProtocolSchema];

    public static string GetDeviceConnectionUrl(this DeviceInformation device) =>
        $"{device.GetDeviceProtocolSchema()}://{new IPEndPoint(device.GetDeviceIpAddress(), device.GetDeviceManagementHubPort())}";

    public static string? GetDeviceDescription(this DeviceInformation device) =>
        device.AdditionalInformation.GetValueOrDefault(DiscoveryConstants.Description);

    public static string? GetDeviceColor(this DeviceInformation device) =>
        device.AdditionalInformation.GetValueOrDefault(DiscoveryConstants.Color);

    /// <summary>
    /// Asks the device whether it is in use; a device that does not answer counts as not in use.
    /// </summary>
    public static bool IsRemoteDeviceInUse(this DeviceInformation device) =>
        Task.Run(() => DeviceInfo.GetFromDeviceAsync(device.GetDeviceConnectionUrl(), device.SerialNumber)).Result?.IsInUse == true;
}
