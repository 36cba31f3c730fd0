/*
 * Finds analyzer devices through three channels and keeps them in two shared dictionaries. The
 * channels are network interfaces whose DNS suffix carries a device header, Windows PnP entities,
 * and mDNS service announcements. KnownDevices holds every device reported so far, and
 * KnownUsbDevices holds locally attached ones, where a placeholder entry reserves a key while its
 * query runs. mDNS results and reachability refreshes go through DeviceChanges, are batched, and
 * then reach AddOrRemoveDevice, which updates KnownDevices and raises DeviceAdded or
 * DeviceRemoved. A timer and network-address changes run UpdateKnownDevicesAsync, which probes
 * stale or local entries and drops those that stay unreachable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using Makaretu.Dns;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseMidLayer;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;

public static class BodeDiscovery
{
    #region Public Properties

    /// <summary>
    /// Callback when a blocked device was found
    /// </summary>
    public static Action<string>? BlockedDeviceFound { get; set; }

    #endregion

    #region Private Fields

    private const string LogScope = "RemoteDeviceManagement";

    /// <summary>
    /// Nullable so that the reachability probe can pass it for USB, emulator and serial-port
    /// connections and pass default (null) for all others.
    /// </summary>
    private static readonly TimeSpan? UsbRequestTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Collection of Bode devices that may or may not be available anymore
    /// </summary>
    private static readonly ConcurrentDictionary<string, DeviceInformation> KnownUsbDevices = [];

    /// <summary>
    /// Its interval is read from KnownDeviceLifespan only once, in the static constructor, so
    /// changing that property later does not change the tick rate.
    /// </summary>
    private static readonly System.Timers.Timer OldDevicesTimer = new();

    /// <summary>
    /// Collection of all devices found so far
    /// </summary>
    private static readonly ConcurrentDictionary<string, DeviceInformation> KnownDevices = [];

    /// <summary>
    /// Carries (key, information, isRemoved) tuples from mDNS handling and from successful
    /// reachability probes; the static constructor subscribes the batching consumer.
    /// </summary>
    private static readonly ObservableObserver<(string key, DeviceInformation deviceInformation, bool isRemoved)> DeviceChanges = new();

    private static readonly GlobalEventHandler NetworkAddressChangedHandler;

    #endregion

    #region Public Events

    /// <summary>
    /// Event when a device was added.
    /// </summary>
    public static GlobalEvent<DeviceInformation> DeviceAdded { get; }

    /// <summary>
    /// Event when a device was removed.
    /// </summary>
    public static GlobalEvent<(DeviceInformation deviceInformation, RemoveType removeType)> DeviceRemoved { get; }

    #endregion

    /// <summary>
    /// Time after which a known device is checked again
    /// </summary>
    public static TimeSpan KnownDeviceLifespan { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Runs on first use of any member of the class, so the timer, the mDNS subscriptions and the
    /// network handler all start at that moment.
    /// </summary>
    static BodeDiscovery()
    {
        // The returned task is not awaited, so each tick starts a pass regardless of whether the
        // previous one has finished.
        OldDevicesTimer.Elapsed += (_, _) => UpdateKnownDevicesAsync().ConfigureAwait(false);
        OldDevicesTimer.Interval = KnownDeviceLifespan.TotalMilliseconds;
        OldDevicesTimer.Start();

        // Changes are collected over 50 ms and each batch goes to the list overload of
        // AddOrRemoveDevice, which keeps only the last change per key.
        DeviceChanges.BufferWhenAvailable(TimeSpan.FromMilliseconds(50)).Subscribe(AddOrRemoveDevice);

        Services.ServiceBase.ServiceDiscovery.ServiceInstanceDiscovered += ServiceDiscovery_ServiceInstanceDiscovered;
        Services.ServiceBase.ServiceDiscovery.ServiceInstanceShutdown += ServiceDiscovery_ServiceInstanceShutdown;

        NetworkAddressChangedHandler = new GlobalEventHandler(nameof(BodeDiscovery), _ =>
        {
            Log.Write(() => $"{nameof(BodeDiscovery)} -> NetworkAddressChanged", LogScope, LogLevel.Info);
            // Both jobs run in the background: one re-probes known devices, the other rescans
            // interfaces and writes found devices straight into KnownDevices.
            Task.Run(async () => { await UpdateKnownDevicesAsync().ConfigureAwait(false); });
            Task.Run(() => { CheckForLocalDevices(KnownDevices); });
        }, 100, false);

        Services.ServiceBase.NetworkAddressChanged.Subscribe(NetworkAddressChangedHandler);

        DeviceAdded = new GlobalEvent<DeviceInformation>(nameof(BodeDiscovery), nameof(DeviceAdded));
        DeviceRemoved = new GlobalEvent<(DeviceInformation deviceInformation, RemoveType removeType)>(
            nameof(BodeDiscovery),
            nameof(DeviceRemoved));

        // Added with +=, so assigning the property later replaces this logging subscriber rather
        // than adding to it.
        BlockedDeviceFound += s => Log.Write(() => $"{nameof(BlockedDeviceFound)}: {s} @ {Environment.StackTrace}",
            LogScope, LogLevel.Warning);
    }

    /// <summary>
    /// Query connected devices asynchronously
    /// </summary>
    /// <param name="syncTimeout">The wait time for query in milliseconds</param>
    public static async Task<Dictionary<string, DeviceInformation>> QueryConnectedBodeDevicesAsync(int syncTimeout = 100)
    {
        // A fresh dictionary per call; the local and blocked scans only start background queries
        // that write into it when they finish.
        ConcurrentDictionary<string, DeviceInformation> devices = [];
        CheckForLocalDevices(devices);
        CheckForBlockedDevices(devices);

        // Answers arrive through the ServiceInstanceDiscovered handler and then pass the 50 ms
        // buffer before they land in KnownDevices, which the code below reads after the delay.
        Services.ServiceBase.ServiceDiscovery.QueryServiceInstances(new DomainName(DiscoveryConstants.BodeServiceName));

        // wait until all devices are discovered
        await Task.Delay(syncTimeout).ConfigureAwait(false);

        // Snapshot, so that entries can be removed from the concurrent dictionary while iterating.
        var deviceQueue = KnownDevices.ToList();
        var utcNow = DateTime.UtcNow;

        foreach (var knownDevice in deviceQueue)
        {
            // cut old devices off
            if (utcNow - knownDevice.Value.Created > KnownDeviceLifespan)
            {
                KnownDevices.TryRemove(knownDevice.Key, out _);
                continue;
            }

            devices[knownDevice.Key] = knownDevice.Value;
        }

        // Background queries that finish after this copy is made no longer reach the result, but
        // they still reach KnownDevices through AddOrRemoveDevice.
        return new Dictionary<string, DeviceInformation>(devices);
    }

    /// <summary>
    /// Locally connected Bode devices
    /// </summary>
    private static void CheckForLocalDevices(IDictionary<string, DeviceInformation> devices)
    {
        var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Select(i => i.GetIPProperties())
            .Where(i => i.DnsSuffix.StartsWith(DiscoveryConstants.BodeDnsSuffixHeader, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var ipProperties in networkInterfaces)
        {
            Log.Write(() => ipProperties.DnsSuffix, LogScope, LogLevel.Debug);
            // The key is the text after the first '/', in lower case; a suffix of
            // "<header>/abc@host" gives "abc@host", and a suffix without '/' is used whole.
            var deviceKey = ipProperties.DnsSuffix.Split('/', 2).Last().ToLower();

            // Placeholder with null fields that reserves the key; if TryAdd fails, a query for
            // this key already ran or is running, so none is started again.
            var deviceInformation = new DeviceInformation(nameof(CheckForLocalDevices), null!, DeviceType.NotSupported,
                DeviceConnectionType.NotSupported, uint.MaxValue, uint.MaxValue, null!, null!, "-");

            if (!KnownUsbDevices.TryAdd(deviceKey, deviceInformation)) continue;

            var deviceInfoParts = deviceKey.Split('@');
            // A suffix without '@' has no address part; it is reported as blocked and its
            // placeholder stays in KnownUsbDevices.
            if (deviceInfoParts.Length < 2)
            {
                BlockedDeviceFound?.Invoke(ipProperties.DnsSuffix);
                continue;
            }

            Task.Run(async () => await QueryLocalDevicesAsync(deviceKey, deviceInfoParts[1]).ConfigureAwait(false));
        }

        return;

        // An empty result waits RemoteDeviceStatusTimeout before retrying, while a null result
        // retries at once; each retry is a new unawaited task, giving up to 26 attempts.
        async Task QueryLocalDevicesAsync(string deviceKey, string deviceAddress, int retriesLeft = 25)
        {
            var deviceInfos = await DeviceInfo.GetFromDeviceAsync(deviceAddress).ConfigureAwait(false);

            if (deviceInfos is null || deviceInfos.Count == 0)
            {
                Log.Write(() => $"{nameof(QueryLocalDevicesAsync)} = {deviceInfos?.Count ?? -1} [{retriesLeft}]",
                    LogScope, LogLevel.Warning);

                if (retriesLeft > 0 && deviceInfos?.Count == 0)
                    await Task.Delay(CommonBodeDefinitions.RemoteDeviceStatusTimeout).ConfigureAwait(false);

                if (retriesLeft > 0)
                {
                    // Retry obtaining the device info
                    Task.Run(async () => await QueryLocalDevicesAsync(deviceKey, deviceAddress, retriesLeft - 1).ConfigureAwait(false));
                    return;
                }

                // Update the created value in the corresponding collections to trigger the deletion.
                if (KnownUsbDevices.TryGetValue(deviceKey, out var usbDevice))
                    usbDevice.Created = DateTime.MinValue;

                await UpdateKnownDevicesAsync().ConfigureAwait(false);
                return;
            }

            foreach (var deviceInfo in deviceInfos)
            {
                // The key is rebuilt from the serial the device reports, so it replaces the
                // placeholder only when it equals the suffix-derived key.
                deviceKey = (deviceInfo.SerialNumber + "@" + deviceAddress).ToLower();
                var di = deviceInfo.ToDeviceInformation(deviceAddress!, DeviceConnectionType.SerialPort);
                di.Created = DateTime.UtcNow;

                // The target is either the caller's result dictionary or KnownDevices itself,
                // depending on who started the scan.
                devices[deviceKey] = di;

                KnownUsbDevices.AddOrUpdate(deviceKey, _ => di, (_, _) => di);
                // Called directly rather than through DeviceChanges, so DeviceAdded fires
                // immediately, without the 50 ms batching.
                AddOrRemoveDevice(deviceKey, di, false);
            }
        }
    }

    /// <summary>
    /// Try to find USB devices that are blocked or not yet known.
    /// </summary>
    private static void CheckForBlockedDevices(IDictionary<string, DeviceInformation> devices)
    {
        // The WMI query below exists only on Windows; other platforms report no blocked devices.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        try
        {
            string searchText = "Select * From Win32_PnPEntity WHERE DeviceID LIKE '%VID_156D&PID_0017%'";
            ManagementObjectCollection sObjectCollection;

            using (var sSearcher = new ManagementObjectSearcher(searchText))
            {
                sObjectCollection = sSearcher.Get();
            }

            foreach (ManagementBaseObject managementBaseObject in sObjectCollection)
            {
                string deviceId = (string)managementBaseObject.GetPropertyValue("DeviceID")!;
                // Splitting "A\B&C\D" gives [A, B, C, D]; index 3 is the instance part after the
                // second backslash.
                string[] deviceIdParts = deviceId.Split('\\', '&');

                var deviceKey = deviceIdParts[3].ToLower();

                var deviceInformation = new DeviceInformation(nameof(CheckForBlockedDevices), null!, DeviceType.NotSupported,
                    DeviceConnectionType.NotSupported, uint.MaxValue, uint.MaxValue, null!, null!, "-");

                // Skips entries whose key already appears, case-insensitively, inside a key in the
                // result, such as one written by a finished local query.
                if (devices.Keys.Any(s => s?.Contains(deviceKey, StringComparison.OrdinalIgnoreCase) ?? false))
                    continue;

                if (!KnownUsbDevices.TryAdd(deviceKey, deviceInformation)) continue;

                // Without '@' the instance part cannot be split into serial and address, so it is
                // reported as blocked.
                if (!deviceKey.Contains('@'))
                {
                    BlockedDeviceFound?.Invoke(deviceKey);
                    continue;
                }

                var serialParts = deviceKey.Split('@');

                var deviceAddress = serialParts[1].ToLower();
                Task.Run(async () => await QueryLocalDevicesAsync(deviceAddress, serialParts[0], deviceKey).ConfigureAwait(false));
            }
        }
        catch (ManagementException me)
        {
            Log.Write(() => me.Message, LogScope, LogLevel.Warning, exception: me);
        }

        return;

        // Retries are awaited recursively with no delay, so a silent device gets up to 21
        // back-to-back attempts before it is expired the same way as in the interface scan.
        async Task QueryLocalDevicesAsync(string deviceAddress, string serialNumber, string deviceKey, int retries = 20)
        {
            var deviceInfo = await DeviceInfo.GetFromDeviceAsync(deviceAddress!, serialNumber).ConfigureAwait(false);
            if (deviceInfo is null)
            {
                if (retries > 0)
                {
                    await QueryLocalDevicesAsync(deviceAddress, serialNumber, deviceKey, retries - 1).ConfigureAwait(false);
                    return;
                }

                // Update the created value in the corresponding collections to trigger the deletion.
                if (KnownUsbDevices.TryGetValue(deviceKey, out var usbDevice))
                    usbDevice.Created = DateTime.MinValue;

                await UpdateKnownDevicesAsync().ConfigureAwait(false);
                return;
            }

            var deviceInformation = deviceInfo.ToDeviceInformation(deviceAddress, DeviceConnectionType.SerialPort);
            deviceInformation.Created = DateTime.UtcNow;

            devices[deviceKey] = deviceInformation;

            KnownUsbDevices.AddOrUpdate(deviceKey, _ => deviceInformation, (_, _) => deviceInformation);
            AddOrRemoveDevice(deviceKey, deviceInformation, false);
        }
    }

    #region MDNS Handling

    /// <summary>
    /// An announcement adds devices; the shutdown handler below removes them through the same path.
    /// </summary>
    private static void ServiceDiscovery_ServiceInstanceDiscovered(object? sender, ServiceInstanceDiscoveryEventArgs e)
    {
        HandleServiceInstance(e, false);
    }

    private static void ServiceDiscovery_ServiceInstanceShutdown(object? sender, ServiceInstanceShutdownEventArgs e)
    {
        HandleServiceInstance(e, true);
    }

    private static void HandleServiceInstance(MessageEventArgs e, bool isRemoved)
    {
        // Handling stops for the whole message at the first answer that is not a PTR record with
        // the domain-name prefix, not just for that answer.
        foreach (var answer in e.Message.Answers)
        {
            string serialNumber;
            if (answer is PTRRecord record && record.DomainName.Labels[0].Contains(Services.ServiceBase.DomainName))
            {
                // The serial number is whatever follows the domain name prefix, up to the service
                // name: the serial of a test device (BODE500.TESTENGINE.1) spans several labels.
                var tmpSerialNumber = string.Join('.', record.DomainName.Labels.TakeWhile(l => !l.StartsWith('_')));
                // Example: with prefix "p" and labels ["pABC", "X", "_svc", ...], the joined text
                // is "pABC.X" and the serial is "ABC.X".
                serialNumber = tmpSerialNumber[Services.ServiceBase.DomainName.Length..];
            }
            else
                return;

            // Matching by serial, case-insensitively, gathers the SRV, TXT and address records of
            // this instance from both the additional section and the answers.
            var records = e.Message.AdditionalRecords
                .Where(r => r.CanonicalName.ToUpperInvariant().Contains(serialNumber.ToUpperInvariant()))
                .ToList();

            records.AddRange(e.Message.Answers
                .Where(r => r.CanonicalName.ToUpperInvariant().Contains(serialNumber.ToUpperInvariant())));

            var srvRecord = records.OfType<SRVRecord>().FirstOrDefault();
            var txtRecord = records.OfType<TXTRecord>().FirstOrDefault();
            var ipV4Records = records.OfType<ARecord>().ToList();
            var ipV6Records = records.OfType<AAAARecord>().ToList();

            var ipV4Address = IPAddress.Loopback;
            // An instance announcing the IPv4 loopback address is treated as a local device, as
            // the log says, and is not added.
            if (ipV4Records.Any(r => r.Address.Equals(ipV4Address)))
            {
                Log.Write(() => $"Ignoring local device {serialNumber} @ {ipV4Address} ({DiscoveryConstants.BodeDnsSuffixHeader})",
                    LogScope, LogLevel.Warning);
                return;
            }

            // Runs off the event thread and is not awaited, because each address is probed over
            // the network.
            Task.Run(() => HandleRecordAsync(serialNumber, srvRecord, txtRecord, ipV4Records, ipV6Records, isRemoved));
        }
    }

    private static async Task HandleRecordAsync(
        string serialNumber,
        SRVRecord? srvRecord,
        TXTRecord? txtRecord,
        IEnumerable<ARecord> ipV4Records,
        IEnumerable<AAAARecord> ipV6Records,
        bool isRemoved)
    {
        var ipV4 = ipV4Records.ToList();
        var ipV6 = ipV6Records.ToList();
        // A port, a TXT record and at least one address are all needed to build a device address.
        if (srvRecord is null || txtRecord is null || (!ipV4.Any() && !ipV6.Any())) return;

        // Each TXT string is split at its first '='; "a=b=c" gives key "a" and value "b=c". A
        // string without '=' becomes both key and value, and a duplicate key makes ToDictionary
        // throw.
        var properties = txtRecord.Strings.ToDictionary(s => s.Split('=').First(), s => s.Split('=', 2).Last());

        // A name property is needed
        if (!properties.ContainsKey(DiscoveryConstants.Name))
            return;

        // Type, vendor id and product id must all parse, or no device is created from this
        // instance.
        if (!properties.ContainsKey(DiscoveryConstants.Type) || !Enum.TryParse<DeviceType>(properties[DiscoveryConstants.Type], out var type))
            return;
        if (!properties.ContainsKey(DiscoveryConstants.VendorId) || !uint.TryParse(properties[DiscoveryConstants.VendorId], out var vendorId))
            return;
        if (!properties.ContainsKey(DiscoveryConstants.ProductId) || !uint.TryParse(properties[DiscoveryConstants.ProductId], out var productId))
            return;
        // The firmware property must exist, but an unparsable value falls back to new Version(),
        // which is 0.0.
        if (!properties.ContainsKey(DiscoveryConstants.FirmwareVersion))
            return;
        if (!properties.TryGetValue(DiscoveryConstants.ProtocolSchema, out var schema))
            return;

        foreach (var ipV4Record in ipV4)
        {
            var deviceAddress = $"{schema}://{ipV4Record.Address}:{srvRecord.Port}";
            var deviceKey = (serialNumber + "@" + deviceAddress).ToLower();
            var deviceName = $"{properties[DiscoveryConstants.Name]} @ {ipV4Record.Address}";
            // A key already present in KnownUsbDevices was found by a local scan, so the device
            // keeps its serial-port connection type.
            var deviceConnection = KnownUsbDevices.TryGetValue(deviceKey, out _)
                ? DeviceConnectionType.SerialPort
                : DeviceConnectionType.MdnsService;

            var deviceInfo = new DeviceInformation(
                serialNumber,
                deviceName,
                type,
                deviceConnection,
                vendorId,
                productId,
                Version.TryParse(properties[DiscoveryConstants.FirmwareVersion], out var fwVersion) ? fwVersion : new Version(),
                null!,
                "-");

            deviceInfo.AdditionalData.Add(ipV4Record);
            // Awaited per address, so the addresses of one instance are probed one after another.
            await ResolveAdditionalDataAsync(deviceAddress, deviceInfo, srvRecord, txtRecord, properties).ConfigureAwait(false);

            // A shutdown announcement passes isRemoved as true, so the same tuple removes the
            // device after batching.
            DeviceChanges.OnNext((deviceKey, deviceInfo, isRemoved));
        }

        // Same steps as for IPv4, one device per IPv6 address.
        foreach (var ipV6Record in ipV6)
        {
            var deviceAddress = $"{schema}://{ipV6Record.Address}:{srvRecord.Port}";
            var deviceKey = (serialNumber + "@" + deviceAddress).ToLower();
            var deviceName = $"{properties[DiscoveryConstants.Name]} @ {ipV6Record.Address}";
            var deviceConnection = KnownUsbDevices.TryGetValue(deviceKey, out _)
                ? DeviceConnectionType.SerialPort
                : DeviceConnectionType.MdnsService;

            var deviceInfo = new DeviceInformation(
                serialNumber,
                deviceName,
                type,
                deviceConnection,
                vendorId,
                productId,
                Version.TryParse(properties[DiscoveryConstants.FirmwareVersion], out var fwVersion) ? fwVersion : new Version(),
                null!,
                "-");

            deviceInfo.AdditionalData.Add(ipV6Record);
            await ResolveAdditionalDataAsync(deviceAddress, deviceInfo, srvRecord, txtRecord, properties).ConfigureAwait(false);

            DeviceChanges.OnNext((deviceKey, deviceInfo, isRemoved));
        }
    }

    #endregion

    /// <summary>
    /// Update known devices by checking availability of those devices
    /// </summary>
    private static async Task UpdateKnownDevicesAsync()
    {
        Log.Write(() => $"{nameof(UpdateKnownDevicesAsync)} @ {DateTime.UtcNow:O}", LogScope, LogLevel.Debug);
        // Selects local-type connections, which are always probed, and any other device older than
        // the lifespan; ToList lets entries be removed during the loop.
        foreach (var oldDevice in KnownDevices.Where(d =>
                     (DeviceConnectionType.Usb | DeviceConnectionType.Emulator | DeviceConnectionType.SerialPort)
                     .HasFlag(d.Value.Connection)
                     || DateTime.UtcNow - d.Value.Created > KnownDeviceLifespan).ToList())
        {
            // Probes run one device at a time; an unreachable device holds the loop for at least
            // six seconds of retry delays.
            var reachable = await CheckDeviceReachableAsync().ConfigureAwait(false);
            if (!reachable)
            {
                if (KnownDevices.TryRemove(oldDevice.Key, out var deviceInformation))
                {
                    Log.Write(() => $"{nameof(UpdateKnownDevicesAsync)}::{nameof(CheckDeviceReachableAsync)} removes device {oldDevice}",
                        LogScope, LogLevel.Info);
                    KnownUsbDevices.TryRemove(oldDevice.Key.ToLower(), out _);
                    // Only removals that actually take the entry out of KnownDevices raise
                    // DeviceRemoved with RemoveType.Expired.
                    DeviceRemoved?.RaiseAsync(nameof(BodeDiscovery), (deviceInformation, RemoveType.Expired));
                }
            }

            continue;

            // Returns true if a device is reachable else false
            async Task<bool> CheckDeviceReachableAsync(int retries = 0)
            {
                // Keys have the form "serial@address", so part 0 is the serial and part 1 is the
                // address.
                var serialParts = oldDevice.Key.Split('@');
                var timeout = (DeviceConnectionType.Usb | DeviceConnectionType.Emulator | DeviceConnectionType.SerialPort)
                    .HasFlag(oldDevice.Value.Connection)
                    ? UsbRequestTimeout
                    : default;

                var deviceInfo = await DeviceInfo.GetFromDeviceAsync(serialParts[1], serialParts[0], timeout).ConfigureAwait(false);
                if (deviceInfo != null)
                {
                    Log.Write(() => $"{nameof(UpdateKnownDevicesAsync)}::{nameof(CheckDeviceReachableAsync)} is OK [retries:{retries}]",
                        LogScope, LogLevel.Debug);

                    // Resets the age and republishes fresh information through the buffer, which
                    // raises DeviceAdded again for the same key.
                    oldDevice.Value.Created = DateTime.UtcNow;
                    DeviceChanges.OnNext((oldDevice.Key, deviceInfo.ToDeviceInformation(serialParts[1], oldDevice.Value.Connection), false));
                    return true;
                }

                // Trace: an attempt at retries 0 fails, waits 1 s and recurses, and so on up to
                // retries 5, whose failure returns false; that is six attempts and six seconds of
                // delays.
                await Task.Delay(1_000).ConfigureAwait(false);

                // Retry until 5 retries
                return retries < 5 && await CheckDeviceReachableAsync(retries + 1).ConfigureAwait(false);
            }
        }

        // Handle local usb devices
        var utcNow = DateTime.UtcNow;
        // A second pass over local devices, independent of the lifespan, probing each by address
        // only.
        foreach (var (deviceKey, deviceInformation) in KnownUsbDevices.ToList())
        {
            // Ignore new devices
            if ((utcNow - deviceInformation.Created).TotalSeconds < 30) continue;

            var deviceKeyParts = deviceKey.Split('@');
            // Keys without '@', such as blocked placeholders, are never probed and stay in the
            // dictionary.
            if (deviceKeyParts.Length < 2) continue;
            var deviceInfos = await DeviceInfo.GetFromDeviceAsync(deviceKeyParts[1]).ConfigureAwait(false);
            if (deviceInfos is null || deviceInfos.Count == 0)
            {
                // Handle Device removed
                Log.Write(() => $"{nameof(UpdateKnownDevicesAsync)} @ {deviceKey} = {bool.FalseString} [{deviceInformation.Created:s} vs {utcNow:s}]",
                    LogScope, LogLevel.Warning);

                // Report a blocked device if a network interface still announces this serial number
                var serialNumber = deviceKeyParts[0];
                // If an interface still announces "<header>/serial@", the device is attached but
                // not answering, so it is reported as blocked.
                if (NetworkInterface.GetAllNetworkInterfaces().Any(i => i.GetIPProperties().DnsSuffix
                        .Contains(DiscoveryConstants.BodeDnsSuffixHeader + "/" + serialNumber + "@")))
                {
                    BlockedDeviceFound?.Invoke(serialNumber);
                }

                // Removed only from KnownUsbDevices; any entry in KnownDevices is left for the
                // first pass to expire.
                KnownUsbDevices.TryRemove(deviceKey, out _);
                continue;
            }

            deviceInformation.Created = DateTime.UtcNow;
        }
    }

    #region Helper

    private static void AddOrRemoveDevice(
        IList<(string key, DeviceInformation deviceInformation, bool isRemoved)> changes)
    {
        // Example: a batch holding (k, add) then (k, remove) applies only the removal, because the
        // last change per key wins.
        foreach (var group in changes.GroupBy(i => i.key))
        {
            var (deviceKey, deviceInformation, isRemoved) = group.Last();
            AddOrRemoveDevice(deviceKey.ToLower(), deviceInformation, isRemoved);
        }
    }

    /// <summary>
    /// Helper function to add or remove devices from collections.
    /// </summary>
    /// <param name="deviceKey">device key build from <code>'device serial number @ address'</code> and converted to 'lower case'</param>
    /// <param name="device">The device to add/remove</param>
    /// <param name="isRemoved">True if the device should be removed from the collection else false</param>
    private static void AddOrRemoveDevice(string deviceKey, DeviceInformation device, bool isRemoved)
    {
        // Adding overwrites the entry and raises DeviceAdded every time, even for a device that is
        // already known.
        if (isRemoved == false)
        {
            KnownDevices[deviceKey] = device;
            DeviceAdded?.RaiseAsync(nameof(BodeDiscovery), device);
            return;
        }

        // Removal clears both dictionaries and raises DeviceRemoved with UsbDetached even when
        // nothing was present; mDNS shutdowns use the same type.
        KnownDevices.TryRemove(deviceKey, out _);
        KnownUsbDevices.TryRemove(deviceKey, out _);

        DeviceRemoved?.RaiseAsync(nameof(BodeDiscovery), (device, RemoveType.UsbDetached));
    }

    /// <summary>
    /// Append devices with detailed information as `DeviceInfo`.
    /// </summary>
    /// <param name="deviceAddress">Device (url) address</param>
    /// <param name="device">The device to extend with further details</param>
    /// <param name="srvRecord">Server record for further details to add</param>
    /// <param name="txtRecord">Text record for further details to add</param>
    /// <param name="properties">Custom properties for extending the information of the device</param>
    private static async Task ResolveAdditionalDataAsync(string deviceAddress, DeviceInformation device, SRVRecord srvRecord,
        TXTRecord txtRecord, IDictionary<string, string> properties)
    {
        // A reachable device adds its DeviceInfo; otherwise only a warning is logged, and the SRV,
        // TXT and properties below are still attached.
        if (await DeviceInfo.GetFromDeviceAsync(deviceAddress!, device.SerialNumber).ConfigureAwait(false) is { } deviceInfo)
            device.AdditionalData.Add(deviceInfo);
        else
            Log.Write(() => $"{nameof(ResolveAdditionalDataAsync)} @ {deviceAddress} -> {bool.FalseString}", LogScope, LogLevel.Warning);

        device.AdditionalData.Add(srvRecord);
        device.AdditionalData.Add(txtRecord);
        // The properties come from a dictionary, so their keys are unique within this fresh
        // device.
        foreach (var property in properties)
            device.AdditionalInformation.Add(property.Key, property.Value);
    }

    #endregion
}
