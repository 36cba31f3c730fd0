using System.Net;
using System.Net.Sockets;
using System.Text;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Communication;

/// <summary>
/// The raw SCPI socket server (VISA address TCPIP0::host::5025::SOCKET). Every client shares one
/// parser and one device: each line a client sends is parsed as a whole under one lock, the
/// registers are updated, and the reply goes back to that client.
/// </summary>
public class RawSocketServer : IDisposable
{
    /// <summary>
    /// The raw SCPI port of <see cref="Resources.visaAddressRaw"/>.
    /// </summary>
    public const int DefaultPort = 5025;

    private readonly string logSource = Resources.LogSourceServer;
    private readonly ScpiParser parser;
    private readonly ScpiDevice device;
    private readonly TcpListener listener;
    private readonly SortedSet<TcpClient> clients = new(new TcpClientComparer());
    private readonly SemaphoreSlim parserLock = new(1, 1);

    public RawSocketServer(ScpiParser parser, ScpiDevice device, IPAddress address, int port = DefaultPort)
    {
        this.parser = parser;
        this.device = device;
        listener = new TcpListener(address, port);
    }

    /// <summary>
    /// The port the server listens on (the one given, or the one the system chose for port 0).
    /// </summary>
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Starts listening; the returned task accepts clients until <paramref name="cancellationToken"/> is cancelled.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken)
    {
        listener.Start();
        Log.Write(() => Resources.RawServerStarted, logSource, LogLevel.Info);
        return AcceptClientsAsync(cancellationToken);
    }

    /// <summary>
    /// Runs one input line through the parser and returns the reply (empty if the line holds no query).
    /// </summary>
    public async Task<byte[]> ExecuteAsync(string line)
    {
        await parserLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return parser.Parse(line, device, true).ToArray();
        }
        catch (Exception exception)
        {
            // The handlers throw on states they do not check; the client finds the error in the queue.
            Log.Write(() => exception.Message, logSource, LogLevel.Error, exception: exception);
            device.AddError(new ExecutionError(exception.Message));
            return [];
        }
        finally
        {
            device.UpdateRegisters();
            parserLock.Release();
        }
    }

    public void Dispose()
    {
        listener.Stop();
        parserLock.Dispose();
        GC.SuppressFinalize(this);
    }

    private async Task AcceptClientsAsync(CancellationToken cancellationToken)
    {
        var sessions = new List<Task>();
        try
        {
            while (true)
            {
                Log.Write(() => Resources.WaitingForClient, logSource, LogLevel.Debug);
                var client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                sessions.Add(ServeClientAsync(client, cancellationToken));
            }
        }
        catch (OperationCanceledException)
        {
            Log.Write(() => Resources.WaitingForClientWasCancelled, logSource, LogLevel.Info);
        }
        finally
        {
            listener.Stop();
        }

        await Task.WhenAll(sessions).ConfigureAwait(false);
    }

    private async Task ServeClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        var endPoint = client.Client.RemoteEndPoint;
        Log.Write(() => string.Format(Resources.ClientAccepted, endPoint), logSource, LogLevel.Info);
        try
        {
            ChangeClients(() => clients.Add(client));
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                var reply = await ExecuteAsync(line).ConfigureAwait(false);
                if (reply.Length > 0)
                    await stream.WriteAsync(reply, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException)
        {
            Log.Write(() => string.Format(Resources.SocketLost, endPoint), logSource, LogLevel.Debug, exception: exception);
        }
        finally
        {
            // The last client to leave releases the instrument (ScpiDevice.ApplyClientsInformation).
            ChangeClients(() => clients.Remove(client));
            client.Dispose();
            Log.Write(() => Resources.ClientConnectionClosed, logSource, LogLevel.Info);
        }
    }

    private void ChangeClients(Action change)
    {
        lock (clients)
        {
            change();
            device.ApplyClientsInformation(clients.ToList());
        }
    }
}
