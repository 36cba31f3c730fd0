/*
 * Describes one analyzer as a remote service reports it over HTTP, and converts that into the
 * program's DeviceInformation. The list overload of GetFromDeviceAsync reads serial numbers from
 * /devices and calls the per-serial overload for each one. That overload fetches /device/{serial}
 * and hands the JSON to ParseJson, and GetActualDeviceStatus takes the same path against the local
 * service. Static helpers split host:port strings, resolve host names and tell USB-tethered
 * Ethernet from a normal network card, and ToDeviceInformation adds DNS records for discovery.
 */
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Makaretu.Dns;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.Embedded.Helper;
using DeviceInformation = SolbeLor.BaseCommon.DeviceInformation;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;

namespace SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;

public class DeviceInfo
{
    /// <summary>
    ///     Gets the serial number of the device.
    /// </summary>
    public string SerialNumber { get; set; }

    /// <summary>
    ///     Gets the serial number of the board.
    /// </summary>
    public string BoardSerialNumber { get; set; }

    /// <summary>
    ///     Gets the device name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Gets the device type.
    /// </summary>
    public DeviceType Type { get; set; }

    /// <summary>
    ///     Gets the vendor ID.
    /// </summary>
    public uint VendorId { get; set; }

    /// <summary>
    ///     Gets the product ID.
    /// </summary>
    public uint ProductId { get; set; }

    /// <summary>
    ///     Gets the firmware version.
    /// </summary>
    [JsonConverter(typeof(VersionJsonConverter))]
    public Version FirmwareVersion { get; set; }

    /// <summary>
    ///     Gets the device status.
    /// </summary>
    public DeviceStatus Status { get; set; }

    /// <summary>
    ///     Gets the human readable device status.
    /// </summary>
    public string StatusDescription { get; set; }

    /// <summary>
    ///     Gets the description that may be supplied by the user.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    ///     Gets the color that may be supplied by the user.
    /// </summary>
    public string Color { get; set; }

    /// <summary>
    ///     Gets the flag which indicates if this device is already in use.
    /// </summary>
    public bool IsInUse { get; set; }

    /// <summary>
    ///     Gets the current user name.
    /// </summary>
    public string CurrentUser { get; set; }

    /// <summary>
    ///     Gets the minimal version of the BODE Analyzer Suite where this device is supported.
    /// </summary>
    public Version MinimalBodeAnalyzerSuiteVersion { get; set; }

    /// <summary>
    /// Deserializes with the shared options; the JSON text null yields null, and malformed input
    /// throws JsonException to the caller.
    /// </summary>
    public static DeviceInfo? ParseJson(string json)
    {
        return JsonSerializer.Deserialize<DeviceInfo>(json, CommonDefinitions.JsonSerializeOptions);
    }

    /// <summary>
    /// A single GET returns a string array of serials, and each serial is then loaded one after
    /// another with the same timeout. A JSON null or an empty array gives an empty list. Any
    /// failure, including one serial coming back null, is logged and makes the whole call return
    /// null rather than a partial list.
    /// </summary>
    public static async Task<List<DeviceInfo>?> GetFromDeviceAsync(string deviceAddress,
        TimeSpan? timeout = null)
    {
        string json = null;

        try
        {
            var client = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = CertificateValidation.ServerCertificateCustomValidationCallback
            }) { Timeout = timeout ?? CommonBodeDefinitions.RemoteDeviceStatusTimeout };
            var path = deviceAddress + "/devices";
            json = await client.GetStringAsync(path).ConfigureAwait(false);
            Log.Write(() => $"{nameof(GetFromDeviceAsync)} @ {deviceAddress}: {json}", "RemoteDeviceManagement",
                LogLevel.Debug);

            var serials = JsonSerializer.Deserialize<string[]>(json, CommonDefinitions.JsonSerializeOptions) ??
                          Array.Empty<string>();

            var deviceInfos = new List<DeviceInfo>();
            foreach (var serial in serials)
            {
                var deviceInfo = await GetFromDeviceAsync(deviceAddress, serial, timeout).ConfigureAwait(false);

                // Thrown only to reach the catch below, so one missing device discards those
                // already collected.
                if (deviceInfo == null)
                    throw new InvalidOperationException(nameof(deviceInfo));

                deviceInfos.Add(deviceInfo);
            }

            return deviceInfos;
        }
        catch (Exception exp)
        {
            // json is still null if the GET itself failed; once a body was received, it is logged
            // at Warning so a parse failure can be matched to its payload.
            if (!string.IsNullOrEmpty(json))
                Log.Write(() => $"{nameof(GetFromDeviceAsync)} @ {deviceAddress}: {json}", "RemoteDeviceManagement",
                    LogLevel.Warning);
            Log.Write(() => exp.Message, "RemoteDeviceManagement", LogLevel.Error, exception: exp);
            return null;
        }
    }

    public static async Task<DeviceInfo?> GetFromDeviceAsync(string deviceAddress, string serialNumber,
        TimeSpan? timeout = null)
    {
        string json = null;

        try
        {
            var client = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = CertificateValidation.ServerCertificateCustomValidationCallback
            }) { Timeout = timeout ?? CommonBodeDefinitions.RemoteDeviceStatusTimeout };
            var path = deviceAddress + "/device/" + serialNumber;
            json = await client.GetStringAsync(path).ConfigureAwait(false);
            Log.Write(() => $"{nameof(GetFromDeviceAsync)} @ {deviceAddress}: {json}", "RemoteDeviceManagement",
                LogLevel.Debug);

            return ParseJson(json);
        }
        catch (Exception exp)
        {
            if (!string.IsNullOrEmpty(json))
                Log.Write(() => $"{nameof(GetFromDeviceAsync)} @ {deviceAddress}: {json}", "RemoteDeviceManagement",
                    LogLevel.Warning);
            Log.Write(() => $"{nameof(Exception)} @ {deviceAddress}/device/{serialNumber}: {exp.Message}",
                "RemoteDeviceManagement", LogLevel.Error, exception: exp);
            return null;
        }
    }

    /// <summary>
    /// Queries the service at localhost:8080 for the serial read from local storage. A null lookup
    /// makes the dereference below throw into the catch, so every failure reports
    /// OfflineOrUnavailable instead of throwing.
    /// </summary>
    public static async Task<DeviceStatus> GetActualDeviceStatus()
    {
        try
        {
            var deviceAddress = "http://localhost:8080";
            var serialNumber = SolbeLor.Embedded.Helper.FileAccess.ReadSerial();
            var deviceInfo = await GetFromDeviceAsync(deviceAddress, serialNumber).ConfigureAwait(false);

            Log.Write(() => $"{nameof(GetActualDeviceStatus)}:{deviceInfo!.Status} ",
                "RemoteDeviceManagement", LogLevel.Info);
            return deviceInfo!.Status;
        }
        catch (Exception e)
        {
            Log.Write(() => $"{nameof(GetActualDeviceStatus)}:" + e.Message + " ", "RemoteDeviceManagement",
                LogLevel.Critical);
        }

        return DeviceStatus.OfflineOrUnavailable;
    }

    public static (string? Host, int? Port) ValidateAndSplitDeviceAddress(string deviceAddress)
    {
        if (string.IsNullOrEmpty(deviceAddress)) return (null, null);

        var match = System.Text.RegularExpressions.Regex.Match(deviceAddress,
            @"^(?<host>[\w\.-]+|\d{1,3}(\.\d{1,3}){3})(:(?<port>\d{1,5}))?$");

        if (!match.Success) return (null, null);

        var host = match.Groups["host"].Value;
        var portStr = match.Groups["port"].Value;

        if (string.IsNullOrEmpty(portStr)) return (host, null);

        if (int.TryParse(portStr, out var port) && port is >= IPEndPoint.MinPort and <= IPEndPoint.MaxPort) return (host, port);

        return (host, null);
    }

    /// <summary>
    /// Gives the first IPv4 address, else the first IPv6 one, else null; resolution errors are
    /// logged and also give null.
    /// </summary>
    public static IPAddress? GetIpAddressFromHostname(string hostname)
    {
        try
        {
            var hostEntry = Dns.GetHostEntry(hostname);
            var ip = hostEntry.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            ip ??= hostEntry.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetworkV6);
            return ip;
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, "RemoteDeviceManagement", LogLevel.Error, exception: exp);
            return null;
        }
    }

    /// <summary>
    /// Searches two places in order for the serial, schema, ip and port encoded in one string. The
    /// first is the DNS suffixes of local adapters that begin with bode.usb, and the second is the
    /// DeviceIDs of Windows PnP entities found through WMI. If neither matches, the result is Nic.
    /// </summary>
    public static DeviceConnectionType GetDeviceConnectionType(string serialNumber, string ip, string schema)
    {
        var adapterProperties = NetworkInterface.GetAllNetworkInterfaces().Select(i => i.GetIPProperties())
            .Where(i => i.DnsSuffix.StartsWith(DiscoveryConstants.BodeDnsSuffixHeader, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var properties in adapterProperties)
        {
            var regexPattern =
                $@"bode\.usb/{Regex.Escape(serialNumber)}@{schema}://{Regex.Escape(ip)}:" +
                $@"(?:6553[0-5]|655[0-2][0-9]|65[0-4][0-9]{{2}}|6[0-4][0-9]{{3}}|[1-5][0-9]{{4}}|[1-9][0-9]{{0,3}})$";

            var regex = new Regex(regexPattern, RegexOptions.IgnoreCase);

            if (regex.IsMatch(properties.DnsSuffix))
                return DeviceConnectionType.EthernetViaUsb;
        }

        // X4 renders each number as four uppercase hex digits, so 23 becomes 0017 in the LIKE
        // pattern.
        var query = $"Select * From Win32_PnPEntity WHERE DeviceID LIKE '%VID_{5485u:X4}&PID_{23u:X4}%'";
        ManagementObjectCollection data;

        using (var searcher = new ManagementObjectSearcher(query))
        {
            data = searcher.Get();
        }

        foreach (var device in data)
        {
            var id = (string)device.GetPropertyValue("DeviceID");

            // Same port rule as above, but the serial must follow the USB\VID_..&PID_..\ prefix
            // found in a WMI DeviceID.
            var regexPattern =
                $@"USB\\VID_[0-9A-F]+&PID_[0-9A-F]+\\{Regex.Escape(serialNumber)}@{schema}://{Regex.Escape(ip)}:" +
                $@"(?:6553[0-5]|655[0-2][0-9]|65[0-4][0-9]{{2}}|6[0-4][0-9]{{3}}|[1-5][0-9]{{4}}|[1-9][0-9]{{0,3}})$";

            var regex = new Regex(regexPattern, RegexOptions.IgnoreCase);
            if (regex.IsMatch(id))
                return DeviceConnectionType.EthernetViaUsb;
        }

        return DeviceConnectionType.Nic;
    }

    public DeviceInformation ToDeviceInformation(string deviceAddress, DeviceConnectionType connection)
    {
        var segments = deviceAddress.Split(new[] { ':', '/' }, StringSplitOptions.RemoveEmptyEntries);
        return ToDeviceInformation(segments[1], ushort.Parse(segments[2]), segments[0], connection);
    }

    public DeviceInformation ToDeviceInformation(string address, ushort port, string schema,
        DeviceConnectionType connection)
    {
        var name = $"{Name}" + " @ " + $"{address}";
        var information = new DeviceInformation(
            SerialNumber,
            name,
            Type,
            connection,
            VendorId,
            ProductId,
            FirmwareVersion, MinimalBodeAnalyzerSuiteVersion, "-");

        // Storing this object keeps fields DeviceInformation has no slot for, such as Status and
        // IsInUse, reachable from it.
        information.AdditionalData.Add(this);

        // An ARecord is added only for a literal IP; a host name gets none, while the SRV record
        // with the port is always added.
        if (IPAddress.TryParse(address, out var address1))
            information.AdditionalData.Add(new ARecord { Address = address1 });

        information.AdditionalData.Add(new SRVRecord { Port = port });
        information.AdditionalInformation[DiscoveryConstants.ProtocolSchema] = schema;
        information.AdditionalInformation[DiscoveryConstants.Description] = Description;
        information.AdditionalInformation[DiscoveryConstants.Color] = Color;
        information.BoardSerialNumber = BoardSerialNumber;
        information.Created = DateTime.UtcNow;

        return information;
    }
}
