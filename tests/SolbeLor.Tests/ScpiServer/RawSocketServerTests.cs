/*
 * Runs the SCPI server on loopback with a parser and a device connected to the Bode 500 test
 * engine, and talks to it over TCP the way a client would. xUnit builds a new instance of the
 * class for each test, so InitializeAsync gives every test its own device and server, and the
 * server loop keeps running in the background until DisposeAsync cancels it. The nested Client
 * writes ASCII lines that end in a newline and reads back one reply line per query. A separate
 * class checks that the TCP client comparer orders two disposed clients one way and the reverse.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SolbeLor.BaseCommon;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery.Services;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Communication;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;
using Xunit;

namespace SolbeLor.Tests.ScpiServer;

/// <summary>
/// The SCPI runner's server on a loopback port with the Bode 500 test device, as a client sees it.
/// </summary>
public sealed class RawSocketServerTests : IAsyncLifetime
{
    /// <summary>
    /// Cancelled in DisposeAsync to end the RunAsync loop started in InitializeAsync.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private ScpiDevice device = null!;
    private RawSocketServer server = null!;
    /// <summary>
    /// Holds the server loop task so that DisposeAsync can await its end; until RunAsync is
    /// assigned it is an already finished task.
    /// </summary>
    private Task running = Task.CompletedTask;

    public async Task InitializeAsync()
    {
        // The static flag must be set before StartAsync connects, because the connection asks for
        // the Bode 500 test device by its serial number.
        Bode500Device.IsTestEngineAvailable = true;
        (device, server) = await StartAsync();
        // The loop is not awaited here, so the test body can connect while the server accepts
        // clients.
        running = server.RunAsync(cancellation.Token);
    }

    public async Task DisposeAsync()
    {
        // Cancel first and then await the loop, so that the server and the device are disposed
        // only after the loop has stopped using them.
        cancellation.Cancel();
        await running;
        server.Dispose();
        device.Dispose();
    }

    /// <summary>
    /// The parser needs its command tree built before it can parse anything. The lock test also
    /// calls this method to start a second, independent device and server.
    /// </summary>
    private static async Task<(ScpiDevice, RawSocketServer)> StartAsync()
    {
        var parser = new ScpiParser();
        await parser.SetupCommandTreeAsync();
        var scpiDevice = new ScpiDevice();
        await scpiDevice.ConnectToDeviceAsync(CommonDefinitions.Bode500TestDeviceSerialNumber);
        // Port 0 lets the system pick a free port; the tests read the port that was chosen from
        // server.Port.
        return (scpiDevice, new RawSocketServer(parser, scpiDevice, IPAddress.Loopback, 0));
    }

    private sealed class Client : IDisposable
    {
        private readonly TcpClient tcpClient;
        private readonly StreamReader reader;
        private readonly NetworkStream stream;

        public Client(int port)
        {
            tcpClient = new TcpClient();
            tcpClient.Connect(IPAddress.Loopback, port);
            stream = tcpClient.GetStream();
            reader = new StreamReader(stream, Encoding.ASCII);
        }

        /// <summary>
        /// The newline ends the command line, and Query relies on the same framing for its reply.
        /// </summary>
        public void Write(string line) => stream.Write(Encoding.ASCII.GetBytes(line + "\n"));

        public string Query(string line)
        {
            Write(line);
            // The query text is the assertion message, so a reply that does not arrive within 60 s
            // fails the test and names the query that hung.
            var reply = reader.ReadLineAsync();
            Assert.True(reply.Wait(TimeSpan.FromSeconds(60)), line);
            return reply.Result!;
        }

        public void Dispose() => tcpClient.Dispose();
    }

    [Fact]
    public void IdentificationNamesTheConnectedDevice()
    {
        using var client = new Client(server.Port);

        // The IEEE 488.2 identification reply has four comma-separated fields, and the third one
        // is the serial number.
        var fields = client.Query("*IDN?").Split(',');

        Assert.Equal(4, fields.Length);
        Assert.Equal(device.SerialNumber, fields[2]);
    }

    [Fact]
    public void AdvertisedAddressIsTheHostNameOfTheBoard()
    {
        var service = new ScpiService(RawSocketServer.DefaultPort, device.ConnectedDevice!);

        // The board's host name is "Bode500-<serial>" (DeviceInformation.ResetHostname).
        Assert.Equal($"TCPIP::{CommonBode500Definitions.Bode500DeviceType}-{device.SerialNumber}.local::5025::socket",
            service.ServiceProperties![DiscoveryConstants.Address]);
    }

    [Fact]
    public void StartAndStopFrequencyAreSetAndReadBack()
    {
        using var client = new Client(server.Port);
        // The client takes the device lock, and the reply "1" means it was granted, before any
        // setting is changed.
        Assert.Equal("1", client.Query("SYST:LOCK:REQ?"));

        // Under SCPI compound rules the semicolon keeps the SENS:FREQ path, so STOP resolves to
        // SENS:FREQ:STOP; 1KHZ is read as 1e3.
        client.Write("SENS:FREQ:STAR 1KHZ;STOP 1E6");

        Assert.Equal(1e3, double.Parse(client.Query("SENS:FREQ:STAR?"), CultureInfo.InvariantCulture));
        // The header leaves out SENS, which is an optional node, yet it reaches the same setting.
        Assert.Equal(1e6, double.Parse(client.Query("FREQ:STOP?"), CultureInfo.InvariantCulture));
        Assert.Equal("0,\"No error\"", client.Query("SYST:ERR?"));
    }

    [Fact]
    public void SingleSweepGivesTwoFormattedValuesPerPoint()
    {
        using var client = new Client(server.Port);
        Assert.Equal("1", client.Query("SYST:LOCK:REQ?"));

        // A single trigger is the sweep that *OPC? waits for.
        client.Write("CALC:PAR:DEF S21;:SENS:FREQ:STAR 1E3;STOP 1E6;:SENS:SWE:POIN 11");
        // The leading colon resets the header path to the root. With the bus as trigger source,
        // INIT arms the sweep and TRIG:SING fires it.
        client.Write("TRIG:SOUR BUS;:INIT");
        client.Write("TRIG:SING");
        Assert.Equal("1", client.Query("*OPC?"));

        var values = client.Query("CALC:DATA:FDAT?").Split(',');
        // Two formatted values for each point: 11 points give 22 values.
        Assert.Equal(2 * 11, values.Length);
        // Assert.All fails if any value does not parse as an invariant-culture number.
        Assert.All(values, value => double.Parse(value, CultureInfo.InvariantCulture));
        Assert.Equal("0,\"No error\"", client.Query("SYST:ERR?"));
    }

    [Fact]
    public void CommandErrorShowsInTheEventStatusRegister()
    {
        using var client = new Client(server.Port);
        // An error sets its event bit when the event is enabled.
        client.Write("*ESE 255");
        // Reading the event status register clears it, so no bit left over from earlier commands
        // remains.
        client.Query("*ESR?");

        // STRT is not a header the parser knows, so SCPI error -113 (undefined header) is queued
        // and the command error bit 0x20 is set.
        client.Write("SENS:FREQ:STRT 1E3");

        // The first read shows bit 0x20. The second read returns "0" because the first read
        // cleared the register.
        Assert.Equal(0x20, int.Parse(client.Query("*ESR?")) & 0x20);
        Assert.Equal("0", client.Query("*ESR?"));
        Assert.StartsWith("-113,", client.Query("SYST:ERR?"));
    }

    [Fact]
    public void QueuedErrorRequestsServiceAtOnceAndReachesTheQueueWithNoEventEnabled()
    {
        using var client = new Client(server.Port);
        client.Write("*ESE 255");
        client.Write("*SRE 4");
        client.Write("SENS:FREQ:STRT 1E3");

        // *SRE 4 enables status byte bit 2, the error queue summary. With that bit set, the
        // service request bit 0x40 is also set, so the mask 0x44 checks both bits at once.
        Assert.Equal(0x44, int.Parse(client.Query("*STB?")) & 0x44);
        client.Query("SYST:ERR?");

        // With every enable cleared, the error is still queued even though no status bit is
        // enabled to report it.
        client.Write("*ESE 0");
        client.Write("*SRE 0");
        client.Write("SENS:FREQ:STRT 1E3");
        Assert.StartsWith("-113,", client.Query("SYST:ERR?"));
    }

    [Fact]
    public async Task SecondRunnerIsRefusedWhileTheFirstHoldsTheLock()
    {
        using var client = new Client(server.Port);
        // The first client holds the lock and stores a start frequency of 1e3 before a second
        // runner connects to the same test device.
        Assert.Equal("1", client.Query("SYST:LOCK:REQ?"));
        client.Write("SENS:FREQ:STAR 1E3");

        var (otherDevice, otherServer) = await StartAsync();
        using var otherCancellation = new CancellationTokenSource();
        var otherRunning = otherServer.RunAsync(otherCancellation.Token);
        using (var otherClient = new Client(otherServer.Port))
        {
            // The second client never takes the lock, and error 514 is what its device queues when
            // it tries to write a setting.
            otherClient.Write("*ESE 255");
            otherClient.Write("SENS:FREQ:STAR 2E3");
            Assert.StartsWith("514,", otherClient.Query("SYST:ERR?"));
        }

        // The second runner is shut down in the same order as DisposeAsync uses.
        otherCancellation.Cancel();
        await otherRunning;
        otherServer.Dispose();
        otherDevice.Dispose();
        // The first client still reads its own 1e3, not the 2e3 that the second client sent.
        Assert.Equal(1e3, double.Parse(client.Query("SENS:FREQ:STAR?"), CultureInfo.InvariantCulture));
        Assert.Equal("0,\"No error\"", client.Query("SYST:ERR?"));
    }
}

public class ClientOrderTests
{
    [Fact]
    public void TwoDisposedClientsAreOrderedOppositeWays()
    {
        var comparer = new TcpClientComparer();
        var first = new TcpClient();
        var second = new TcpClient();
        first.Dispose();
        second.Dispose();

        // Two distinct clients must never compare as equal, even after they are disposed, and
        // swapping the arguments must flip the sign of the result.
        Assert.NotEqual(0, comparer.Compare(first, second));
        Assert.Equal(-comparer.Compare(first, second), comparer.Compare(second, first));
    }
}
