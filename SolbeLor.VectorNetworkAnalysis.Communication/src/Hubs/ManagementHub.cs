using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.FileResources;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Hubs;

/// <summary>
/// The hub of the management port: clients upload the device communication host, open a device
/// through it and follow the lock state of the devices.
/// </summary>
public class ManagementHub : Hub
{
    private static readonly string LogSource = "RemoteDeviceManagement";

    /// <summary>
    /// The devices this host offers, by serial number.
    /// </summary>
    public static ConcurrentDictionary<string, IVnaDevice> ConnectedDevices { get; } = new();

    /// <summary>
    /// The uploads being received and unpacked, by hash. A client asks for its package while the hub
    /// still unpacks the stream it has completed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> Uploads = new(StringComparer.OrdinalIgnoreCase);

    private readonly ManagementHubConfiguration configuration;

    public ManagementHub(ManagementHubConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// The runtime the device communication host must be built for.
    /// </summary>
    public string HostRuntimeIdentifier() => RuntimeInformation.RuntimeIdentifier;

    /// <summary>
    /// True when the package with this hash was uploaded and unpacked before; an upload of it that is
    /// still running is waited for.
    /// </summary>
    public async Task<bool> IsHostPackageAvailable(string hash)
    {
        await (Uploads.GetValueOrDefault(hash) ?? Task.CompletedTask).ContinueWith(_ => { }).ConfigureAwait(false);
        var folder = GetPackageFolder(hash);
        return Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any();
    }

    /// <summary>
    /// Receives a zipped device communication host in chunks. It is unpacked only when the chunks
    /// give the hash and the signature over the hash verifies with the binary signer certificate,
    /// which must chain to the product root.
    /// </summary>
    public Task UploadHostPackage(string hash, string signature, ChannelReader<byte[]> package)
    {
        var upload = ReceiveHostPackageAsync(hash, signature, package);
        Uploads[hash] = upload;
        return upload;
    }

    private async Task ReceiveHostPackageAsync(string hash, string signature, ChannelReader<byte[]> package)
    {
        using var stream = new MemoryStream();
        await foreach (var chunk in package.ReadAllAsync().ConfigureAwait(false))
        {
            stream.Write(chunk);
        }

        var actualHash = Convert.ToHexString(SHA256.HashData(stream.ToArray()));
        if (!actualHash.Equals(hash, StringComparison.OrdinalIgnoreCase) || !IsSignatureValid(hash, signature))
        {
            Log.Write(() => $"{nameof(UploadHostPackage)}: {hash} refused ({actualHash})", LogSource, LogLevel.Error, this);
            throw new HubException(nameof(UploadHostPackage));
        }

        var folder = GetPackageFolder(hash);
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }

        stream.Position = 0;
        ZipFile.ExtractToDirectory(stream, folder);
        Log.Write(() => $"{nameof(UploadHostPackage)}: {hash} -> {folder}", LogSource, LogLevel.Info, this);
    }

    /// <summary>
    /// Starts the device communication host of the package for the device and returns its port once
    /// its measurement hub listens.
    /// </summary>
    public async Task<ushort> OpenDevice(string serialNumber, string hash, string name, ushort? port)
    {
        var measurementPort = port ?? configuration.MeasurementPort;
        var instanceKey = Guid.NewGuid().ToString("N");
        var executable = Path.Combine(GetPackageFolder(hash), name);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute);
        }

        var eventId = $"{nameof(MeasurementHub)}-{serialNumber}-{instanceKey}";
        var started = new TaskCompletionSource();
        var startedEvent = new GlobalSystemEvent(eventId);
        var exitEvent = new GlobalSystemEvent($"{eventId}-Exit");
        startedEvent.Raised += (_, _) => started.TrySetResult();
        exitEvent.Raised += (_, _) =>
        {
            Log.Write(() => $"{nameof(OpenDevice)}: {eventId} exited", LogSource, LogLevel.Info);
            startedEvent.Dispose();
            exitEvent.Dispose();
        };

        var process = Process.Start(new ProcessStartInfo(executable)
        {
            ArgumentList =
            {
                "-k", instanceKey, "-s", serialNumber, "-p", measurementPort.ToString(), "-i", configuration.HostAddress,
                "-l", Log.Level.ToString(), "--ParentProcessId", Environment.ProcessId.ToString()
            },
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = false
        })!;
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => started.TrySetException(new InvalidOperationException($"{name}: {process.ExitCode}"));

        Log.Write(() => $"{nameof(OpenDevice)}: {executable} [{process.Id}] {serialNumber} @ {measurementPort}", LogSource, LogLevel.Info, this);
        await started.Task.WaitAsync(TimeSpan.FromSeconds(CommunicationConstants.MeasurementHubInitializationCancellationTime)).ConfigureAwait(false);

        return measurementPort;
    }

    /// <summary>
    /// The caller receives the lock changes of the devices and the changes of their information.
    /// </summary>
    public Task RegisterForDeviceEvents() => Groups.AddToGroupAsync(Context.ConnectionId, nameof(DeviceEvents));

    private static string GetPackageFolder(string hash) =>
        Path.Combine(CommonBodeDefinitions.HostPackagesFolder, Path.GetFileName(hash));

    private static bool IsSignatureValid(string hash, string signature)
    {
        try
        {
            using var signer = X509CertificateLoader.LoadCertificate(Files.VeltetoBinarySignerCertificateFile());
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(Files.VeltetoProductRootCa1CertificateFile())));
            chain.ChainPolicy.ExtraStore.Add(X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(Files.VeltetoProductIssuingCa2CertificateFile())));
            if (!chain.Build(signer))
            {
                return false;
            }

            var data = Encoding.UTF8.GetBytes(hash);
            var signatureBytes = Convert.FromBase64String(signature);
            using var ecdsa = signer.GetECDsaPublicKey();
            if (ecdsa != null)
            {
                return ecdsa.VerifyData(data, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }

            using var rsa = signer.GetRSAPublicKey();
            return rsa?.VerifyData(data, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) == true;
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, LogSource, LogLevel.Error, exception: exp);
            return false;
        }
    }
}
