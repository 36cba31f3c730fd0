using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Makaretu.Dns;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Embedded.BoardHelper;
using SolbeLor.VectorNetworkAnalysis.Communication;
using SolbeLor.VectorNetworkAnalysis.Communication.Client.Devices;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;
using SolbeLor.VectorNetworkAnalysis.Communication.Hosting;
using SolbeLor.VectorNetworkAnalysis.Communication.Hubs;
using SolbeLor.VectorNetworkAnalysis.Communication.Measurement;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;
using SolbeLor.VectorNetworkAnalysis.MidLayer;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;
using Xunit;

namespace SolbeLor.Tests.Hosts;

/// <summary>
/// The management host on loopback with the Bode 500 test device, as its Main joins it, but without
/// the mDNS advertisement (no multicast leaves a test): the device is entered as Advertise enters it.
/// </summary>
public sealed class ManagementHostFixture : IDisposable
{
    public ManagementHostFixture()
    {
        Environment.SetEnvironmentVariable("SOLBELOR_INSTRUMENT_STANDIN", "1");
        Bode500Device.IsTestEngineAvailable = true;
        VnaDeviceManager.EnableDemoDevices = false;

        DeviceManager = new VnaDeviceManager(action => action(), func => func());
        // A constructor cannot await, so the search is blocked on with Result. Single throws
        // unless exactly one Bode 500 device is found.
        Device = Task.Run(DeviceManager.SearchConnectedDevicesAsync).Result.Values.Single(d => d.Hardware.Group == DeviceGroup.Bode500);
        // Binding port 0 lets the system pick an unused loopback port, which is returned once the
        // listener is closed.
        Port = FreePort();
        NetworkDeviceManager = new NetworkDeviceManager(DeviceManager, Port, "127.0.0.1");
        // The device is registered under its serial number; Dispose clears the dictionary again.
        ManagementHub.ConnectedDevices[Device.SerialNumber] = Device;
        ProvisionDeviceCertificate(Device.SerialNumber);
    }

    public VnaDeviceManager DeviceManager { get; }

    public IVnaDevice Device { get; }

    public NetworkDeviceManager NetworkDeviceManager { get; }

    public ushort Port { get; }

    /// <summary>
    /// The device as discovery describes it: reached at 127.0.0.1 on the management port over http.
    /// </summary>
    public DeviceInformation DiscoveredDevice()
    {
        var info = new DeviceInformation(Device.SerialNumber, Device.Name, Device.Type, DeviceConnectionType.MdnsService,
            Device.Hardware.VendorId, Device.Hardware.ProductId, Device.Hardware.FirmwareVersion, null!, "-");
        info.AdditionalData.Add(new ARecord { Address = IPAddress.Loopback });
        info.AdditionalData.Add(new SRVRecord { Port = Port });
        info.AdditionalInformation[DiscoveryConstants.ProtocolSchema] = "http";
        return info;
    }

    public static ushort FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static string Pki(string file) => Path.Combine(AppContext.BaseDirectory, "pki", file);

    /// <summary>
    /// What the certificate service does at the factory: the devices' root CA certifies the key of
    /// the (software) TPM for the serial number.
    /// </summary>
    private static void ProvisionDeviceCertificate(string serialNumber)
    {
        using var tpm = new TpmBode500();
        ECDsa publicKey;
        try
        {
            // If the TPM cannot yet give a primary key, one is generated and the key is read
            // again. A second failure propagates.
            publicKey = tpm.GetPublicPrimaryKey();
        }
        catch
        {
            tpm.GenerateEccKey();
            publicKey = tpm.GetPublicPrimaryKey();
        }

        using var ca = X509Certificate2.CreateFromPemFile(Pki("ca.pem"), Pki("ca.key.pem"));
        // The subject carries the serial number, for example serial "123456" gives
        // "CN=BODE500-123456", signed with SHA-256 by the CA below.
        var request = new CertificateRequest($"CN=BODE500-{serialNumber}", publicKey, HashAlgorithmName.SHA256);
        // Validity runs from the CA's own start date to one day from now.
        using var certificate = request.Create(ca, ca.NotBefore, DateTimeOffset.UtcNow.AddDays(1), [1, 2, 3, 4]);
        Directory.CreateDirectory(CommonBodeDefinitions.PathToDataFlash);
        File.WriteAllText(CommonBodeDefinitions.DeviceCertificateFilePem, certificate.ExportCertificatePem());
    }

    public void Dispose()
    {
        // A device host that outlives its session would hold the test run's output open.
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("SolbeLor.VectorNetworkAnalysis.DeviceCommunicationHost"[..15]))
            if (process.StartInfo is not null && process.Id != Environment.ProcessId && File.ReadAllText($"/proc/{process.Id}/stat").Split(' ')[3] == Environment.ProcessId.ToString())
                process.Kill();
        // The registry is cleared before the managers are disposed.
        ManagementHub.ConnectedDevices.Clear();
        NetworkDeviceManager.Dispose();
        DeviceManager.Dispose();
    }
}

public class RemoteMeasurementTests(ManagementHostFixture host) : IClassFixture<ManagementHostFixture>
{
    [Fact]
    public async Task DevicesListsTheTestDevice()
    {
        using var client = new HttpClient();
        var serials = await client.GetStringAsync($"http://127.0.0.1:{host.Port}/devices");

        // /devices answers with a JSON array of serial numbers, here exactly one.
        Assert.Equal($"[\"{host.Device.SerialNumber}\"]", serials);
        var info = await DeviceInfo.GetFromDeviceAsync($"http://127.0.0.1:{host.Port}", host.Device.SerialNumber);
        Assert.Equal(host.Device.Name, info!.Name);
    }

    /// <summary>
    /// The client uploads the device communication host (its build output, signed with the test
    /// binary signer), opens the device through OpenDevice, authenticates it, sweeps and gets what
    /// the test device gives locally; meanwhile the device is locked for a second client.
    /// </summary>
    [Fact]
    public async Task RemoteSweepThroughOpenDeviceMatchesTheLocalSweep()
    {
        // The local reference sweep runs and shuts its handler down before the device is opened
        // remotely.
        var local = Sweep(Bode500Device.Open(host.Device.Hardware, (h, m) => new VnaMeasurementSuite<Bode500DeviceConfiguration>(h, m))!);

        var hash = await UploadAsync(PackDeviceHost(), key: "binary-signer-2.key.pem");
        await using var management = Host<ManagementHub, ManagementHubConfiguration>.GetHubConnection(IPAddress.Loopback, host.Port, "http");
        await management.StartAsync();
        // OpenDevice is given the serial number, the uploaded package's hash, the program to start
        // and a free port. It returns the port the remote handler then connects to.
        var port = await management.InvokeAsync<ushort>(nameof(ManagementHub.OpenDevice), host.Device.SerialNumber, hash,
            "SolbeLor.VectorNetworkAnalysis.DeviceCommunicationHost", ManagementHostFixture.FreePort());

        var handler = new RemoteMeasurementTaskHandler(host.DiscoveredDevice(), "test", port, () => Task.CompletedTask);
        Assert.True(await handler.InitializeAsync());
        // While the remote session is open, the device reports IsInUse, and a second client's Open
        // must fail with InvalidOperationException.
        await WaitUntilAsync(() => host.Device.IsInUse);
        Assert.Throws<InvalidOperationException>(() => new RemoteVnaDevice(host.DiscoveredDevice()).Open("second"));

        var remote = Sweep(handler);

        // Both sweeps must have the same five frequencies, and real and imaginary parts must agree
        // to 9 decimal places.
        Assert.Equal(local.Keys, remote.Keys);
        foreach (var (frequency, result) in local)
        {
            Assert.Equal(result.Real, remote[frequency].Real, 9);
            Assert.Equal(result.Imaginary, remote[frequency].Imaginary, 9);
        }
        // Sweep shut the remote handler down, so the device must become free again.
        await WaitUntilAsync(() => !host.Device.IsInUse);
    }

    [Fact]
    public async Task UploadRefusesAPackageNotSignedByTheBinarySigner()
    {
        var package = PackDeviceHost();

        // The devices' root CA is no binary signer.
        await Assert.ThrowsAsync<HubException>(() => UploadAsync(package, key: "ca.key.pem"));
    }

    internal static Dictionary<double, System.Numerics.Complex> Sweep(IMeasurementTaskHandler handler)
    {
        using (var suite = handler.CreateSuite(MeasurementMode.GainPhase))
        {
            // Five logarithmic points from 1 kHz to 1 MHz are spaced by 10^0.75 ≈ 5.62. That gives
            // about 1 000, 5 623, 31 623, 177 828 and 1 000 000 Hz as the result keys.
            suite.ConfigureSweep(new FrequencySweepSettings(1e3, 1e6, 5, SweepMode.Logarithmic));
            suite.Execute();
            var results = suite.GetComplexResults();
            // The handler is shut down inside the using block, before the suite is disposed.
            handler.ShutDownAsync().Wait();
            return results;
        }
    }

    private static byte[] PackDeviceHost()
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing writes
        // the zip's central directory, so ToArray runs only after this block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // Every file of the test output folder is added flat by name, except the
            // SolbeLor.Tests files.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => !Path.GetFileName(f).StartsWith("SolbeLor.Tests")))
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Uploads the package as the client does (hash, signature over the hash, 256 KiB chunks) and
    /// returns its hash.
    /// </summary>
    private async Task<string> UploadAsync(byte[] package, string key)
    {
        // The hash is the lowercase hex SHA-256 of the package, 64 characters. The signature
        // covers the UTF-8 bytes of that hex string in DER format.
        var hash = Convert.ToHexStringLower(SHA256.HashData(package));
        using var signer = ECDsa.Create();
        signer.ImportFromPem(await File.ReadAllTextAsync(ManagementHostFixture.Pki(key)));
        var signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(hash), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        await using var management = Host<ManagementHub, ManagementHubConfiguration>.GetHubConnection(IPAddress.Loopback, host.Port, "http");
        await management.StartAsync();
        var chunks = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
        // The upload is invoked before any chunk is written, so the hub consumes the channel as a
        // stream. Completing the writer ends that stream, and the upload is awaited only after
        // that.
        var upload = management.InvokeAsync(nameof(ManagementHub.UploadHostPackage), hash, signature, chunks.Reader);
        // For example, a 600 000-byte package goes out as chunks of 262 144, 262 144 and 75 712
        // bytes.
        for (var i = 0; i < package.Length; i += 262144)
            await chunks.Writer.WriteAsync(package.Skip(i).Take(262144).ToArray());
        chunks.Writer.Complete();
        await upload;

        // The host must now report the package as available under this hash.
        Assert.True(await management.InvokeAsync<bool>(nameof(ManagementHub.IsHostPackageAvailable), hash));
        return hash;
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls up to 100 times, 100 ms apart, for about 10 s. The final assertion turns a timeout
        // into a failure.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}

public class DeviceSearchTests
{
    [Fact]
    public async Task SearchChangesTheConnectedDevicesOnlyOnTheDispatcher()
    {
        Bode500Device.IsTestEngineAvailable = true;
        VnaDeviceManager.EnableDemoDevices = false;
        var onDispatcher = false;
        // The dispatcher delegate sets onDispatcher only while it runs an action. Any
        // CollectionChanged raised outside such a run is counted.
        using var manager = new VnaDeviceManager(action =>
        {
            onDispatcher = true;
            action();
            onDispatcher = false;
        }, func => func());
        var changesOffTheDispatcher = 0;
        manager.ConnectedDevices.CollectionChanged += (_, _) => changesOffTheDispatcher += onDispatcher ? 0 : 1;

        var devices = await manager.SearchConnectedDevicesAsync();
        // A second search over the same devices must keep to the dispatcher as well.
        await manager.SearchConnectedDevicesAsync();

        Assert.Contains(devices.Values, device => device.Hardware.Group == DeviceGroup.Bode500);
        Assert.Equal(0, changesOffTheDispatcher);
    }
}
