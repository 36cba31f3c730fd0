using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Tools.Common.Events;

/// <summary>
/// A named event shared by all processes of the system, whatever user they run as. <see cref="Raise"/>
/// reaches the <see cref="Raised"/> handlers of every instance with the same id that is alive at
/// that moment, in this process (the raising instance included) and in all others.
/// </summary>
/// <remarks>
/// Each instance with a handler owns a Unix datagram socket events/&lt;id hash&gt;/&lt;pid&gt;-&lt;n&gt;
/// in the shared <see cref="RuntimeDirectory"/> and a thread that calls the handlers, one value
/// after the other. Raising sends the value as JSON (enums by name) to every socket in that
/// directory; a socket left behind by a process that ended is deleted then. Nothing is stored: a
/// value raised while nobody listens is lost.
/// </remarks>
/// <typeparam name="T">The type of the value; it is sent as JSON, so its public properties (or
/// constructor parameters of the same names) carry it.</typeparam>
public class GlobalSystemEvent<T> : IDisposable
{
    private const int MaxValueSize = 64 * 1024;
    private const int SendTimeout = 2000;

    private static readonly JsonSerializerOptions SerializerOptions = new() { Converters = { new JsonStringEnumConverter() } };
    private static int socketCount;

    private readonly object syncRoot = new();
    private EventHandler<T> raised;
    private Socket socket;
    private string socketPath;
    private bool disposed;

    /// <summary>
    /// Creates the event of the given id. It receives once a handler is added to <see cref="Raised"/>.
    /// </summary>
    /// <param name="id">The id that all processes use for this event.</param>
    public GlobalSystemEvent(string id)
    {
        Id = id;
    }

    /// <summary>
    /// The id that all processes use for this event.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Raised on a thread of this instance for every value raised with the same id anywhere in the
    /// system. The sender is this instance. Adding the first handler starts receiving, so a value
    /// raised after the add returns is not missed.
    /// </summary>
    public event EventHandler<T> Raised
    {
        add
        {
            lock (syncRoot)
            {
                raised += value;
                StartReceiving();
            }
        }
        remove
        {
            lock (syncRoot)
            {
                raised -= value;
            }
        }
    }

    /// <summary>
    /// The directory holding the sockets of all instances with this id. The id is hashed, so any
    /// id gives a short, valid name.
    /// </summary>
    private string SocketDirectory => RuntimeDirectory.Create("events",
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Id)))[..16]);

    /// <summary>
    /// Sends the value to every instance with this id that is alive now.
    /// </summary>
    /// <param name="value">The value handed to the <see cref="Raised"/> handlers.</param>
    public void Raise(T value)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(value, SerializerOptions);
        using var sender = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
        // A receiver whose queue is full blocks the send; the timeout keeps a stuck receiver from
        // stopping the raiser.
        sender.SendTimeout = SendTimeout;
        foreach (var path in Directory.GetFiles(SocketDirectory))
        {
            try
            {
                sender.SendTo(data, new UnixDomainSocketEndPoint(path));
            }
            catch (SocketException exp) when (exp.SocketErrorCode == SocketError.ConnectionRefused)
            {
                // Nobody is bound to it any more: the process ended without disposing.
                File.Delete(path);
            }
            catch (SocketException exp) when (File.Exists(path))
            {
                Log.Write(() => $"{Id}: not sent to {path}: {exp.SocketErrorCode}", nameof(GlobalSystemEvent), LogLevel.Warning, this, exp);
            }
            catch (SocketException)
            {
                // The receiver was disposed meanwhile and its socket is gone.
            }
        }
    }

    /// <summary>
    /// Stops receiving.
    /// </summary>
    public void Dispose()
    {
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            if (socket == null)
            {
                return;
            }

            // Closing wakes the receive thread, which then ends.
            File.Delete(socketPath);
            socket.Dispose();
        }
    }

    private void StartReceiving()
    {
        if (socket != null || disposed)
        {
            return;
        }

        var path = Path.Combine(SocketDirectory, $"{Environment.ProcessId}-{Interlocked.Increment(ref socketCount)}");
        // A file of that name was left by an ended process that had the same process id.
        File.Delete(path);
        var newSocket = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
        newSocket.Bind(new UnixDomainSocketEndPoint(path));
        // Processes of other users send to it too.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead |
                                   UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
        socket = newSocket;
        socketPath = path;
        new Thread(() => Receive(newSocket)) { IsBackground = true, Name = $"{nameof(GlobalSystemEvent)} {Id}" }.Start();
    }

    /// <summary>
    /// Calls the handlers for each value received until the socket is closed. The thread holds
    /// this instance, so an instance nobody else refers to keeps receiving.
    /// </summary>
    private void Receive(Socket receiver)
    {
        var buffer = new byte[MaxValueSize];
        while (true)
        {
            int length;
            try
            {
                length = receiver.Receive(buffer);
            }
            catch (Exception exp) when (exp is SocketException or ObjectDisposedException)
            {
                if (!disposed)
                {
                    Log.Write(() => $"{Id}: receiving stopped", nameof(GlobalSystemEvent), LogLevel.Error, this, exp);
                }

                return;
            }

            T value;
            try
            {
                value = JsonSerializer.Deserialize<T>(buffer.AsSpan(0, length), SerializerOptions);
            }
            catch (JsonException exp)
            {
                Log.Write(() => $"{Id}: value not read", nameof(GlobalSystemEvent), LogLevel.Error, this, exp);
                continue;
            }

            try
            {
                raised?.Invoke(this, value);
            }
            catch (Exception exp)
            {
                ErrorHandler.OnException(this, ExceptionDispatchInfo.Capture(exp));
            }
        }
    }
}
