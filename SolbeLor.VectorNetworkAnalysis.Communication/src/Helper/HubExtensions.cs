using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.Hubs;
using SolbeLor.VectorNetworkAnalysis.Communication.Measurement;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

/// <summary>
/// Calls between the measurement hub and its client that tolerate a missing or lost connection.
/// </summary>
public static class HubExtensions
{
    private static readonly string LogSource = "RemoteDeviceManagement";

    #region Server side

    /// <summary>
    /// Sends a message to the client; without a client nothing is sent, and a failure is logged.
    /// </summary>
    public static async Task SendSafeAsync(this IClientProxy? client, string method, params object?[] args)
    {
        if (client == null)
        {
            return;
        }

        try
        {
            await client.SendCoreAsync(method, args).ConfigureAwait(false);
        }
        catch (Exception exp)
        {
            Log.Write(() => $"{nameof(SendSafeAsync)} {method}: {exp.Message}", LogSource, LogLevel.Warning, exception: exp);
        }
    }

    /// <summary>
    /// True when the client echoes the time it was sent within the timeout (milliseconds), false for
    /// another answer, null when it does not answer.
    /// </summary>
    public static async Task<bool?> IsClientConnectedAsync(this ISingleClientProxy? client, int timeout)
    {
        if (client == null)
        {
            return null;
        }

        var utcNow = DateTime.UtcNow;
        try
        {
            using var cancellation = new CancellationTokenSource(timeout);
            var response = await client.InvokeAsync<DateTime>(MeasurementHub.Events.KeepClientConnectionAlive, utcNow, cancellation.Token).ConfigureAwait(false);
            return response == utcNow;
        }
        catch (Exception exp)
        {
            Log.Write(() => $"{nameof(IsClientConnectedAsync)}: {exp.Message}", LogSource, LogLevel.Warning, exception: exp);
            return null;
        }
    }

    /// <summary>
    /// Gives a client whose connection broke the time to come back (Reconnect) before its session is
    /// shut down.
    /// </summary>
    public static Task WaitForClientAsync(this HubCallerContext context) =>
        Task.Delay(CommunicationConstants.ServerConnectionRecoverBrokenConnectionTime * CommunicationConstants.ServerConnectionRecoverBrokenConnectionRetries);

    #endregion

    #region Client side

    /// <summary>
    /// Invokes the hub method while connected; otherwise the default value is returned.
    /// </summary>
    public static async Task<T> InvokeIfConnectedAsync<T>(this RemoteMeasurementTaskHandler handler, string method, params object?[] args)
    {
        if (handler.DeviceHub.State != HubConnectionState.Connected)
        {
            Log.Write(() => $"{method}: {handler.DeviceHub.State}", LogSource, LogLevel.Warning, handler);
            return default!;
        }

        return await handler.DeviceHub.InvokeCoreAsync<T>(method, args).ConfigureAwait(false);
    }

    /// <summary>
    /// Invokes the hub method while connected and tells whether it was invoked.
    /// </summary>
    public static async Task<bool> InvokeIfConnectedAsync(this RemoteMeasurementTaskHandler handler, string method, params object?[] args)
    {
        if (handler.DeviceHub.State != HubConnectionState.Connected)
        {
            Log.Write(() => $"{method}: {handler.DeviceHub.State}", LogSource, LogLevel.Warning, handler);
            return false;
        }

        await handler.DeviceHub.InvokeCoreAsync(method, args).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Sends to the hub method without waiting for it while connected and tells whether it was sent.
    /// </summary>
    public static async Task<bool> SendIfConnectedAsync(this RemoteMeasurementTaskHandler handler, string method, params object?[] args)
    {
        if (handler.DeviceHub.State != HubConnectionState.Connected)
        {
            Log.Write(() => $"{method}: {handler.DeviceHub.State}", LogSource, LogLevel.Warning, handler);
            return false;
        }

        await handler.DeviceHub.SendCoreAsync(method, args).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Checks that the hub runs on the device with this serial number: its certificate must chain to
    /// the root of the devices and name the device (CN=BODE500-serial), and it must sign a random
    /// challenge with the key of that certificate.
    /// </summary>
    /// <exception cref="InvalidOperationException">When the device cannot be authenticated.</exception>
    public static async Task AuthenticateDeviceAsync(this HubConnection connection, string serialNumber)
    {
        var pem = await connection.InvokeAsync<byte[]?>(MeasurementHub.Methods.GetDeviceCertificate).ConfigureAwait(false)
                  ?? throw new InvalidOperationException(MeasurementHub.Methods.GetDeviceCertificate);
        using var certificate = X509Certificate2.CreateFromPem(System.Text.Encoding.ASCII.GetString(pem));
        if (!X509BodeChain.Build(certificate) ||
            !certificate.GetNameInfo(X509NameType.SimpleName, false).Equals($"BODE500-{serialNumber}", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{nameof(X509BodeChain)}: {certificate.Subject}");
        }

        var challenge = RandomNumberGenerator.GetBytes(32);
        var signature = await connection.InvokeAsync<byte[]?>(MeasurementHub.Methods.AuthenticateDevice, challenge).ConfigureAwait(false);
        using var publicKey = certificate.GetECDsaPublicKey();
        if (signature == null || publicKey == null || !publicKey.VerifyData(challenge, signature, HashAlgorithmName.SHA256))
        {
            throw new InvalidOperationException(MeasurementHub.Methods.AuthenticateDevice);
        }
    }

    #endregion
}
