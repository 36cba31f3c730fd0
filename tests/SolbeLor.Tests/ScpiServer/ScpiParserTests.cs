/*
 * Shares one parser and one device, connected to the Bode 500 test engine, across all of this
 * class's tests through a class fixture. The fixture takes the device lock and enables every
 * standard event once. Send passes a line to the parser and returns the ASCII reply without its
 * trailing newline, so a command that gives no reply returns an empty string. Because the fixture
 * is shared, each test sets the value it reads back and then checks the error queue itself.
 */
using System.Globalization;
using System.Text;
using SolbeLor.BaseCommon;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;
using Xunit;

namespace SolbeLor.Tests.ScpiServer;

/// <summary>
/// The parser with the Bode 500 test device: the forms of a header reach their command, a channel
/// the device does not have is refused, numbers with units are read.
/// </summary>
public class ScpiParserTests : IClassFixture<ScpiParserTests.ConnectedDevice>
{
    private readonly ConnectedDevice connected;

    public ScpiParserTests(ConnectedDevice connected) => this.connected = connected;

    /// <summary>
    /// The parser and one device connected to the test device, locked, with every error event
    /// enabled.
    /// </summary>
    public sealed class ConnectedDevice : IAsyncLifetime
    {
        public ScpiParser Parser { get; } = new();

        public ScpiDevice Device { get; } = new();

        public async Task InitializeAsync()
        {
            // The flag must be set before connecting, so that the test device can be found by its
            // serial number.
            Bode500Device.IsTestEngineAvailable = true;
            await Parser.SetupCommandTreeAsync();
            await Device.ConnectToDeviceAsync(CommonDefinitions.Bode500TestDeviceSerialNumber);
            // Without the lock, setting commands would not change the device; *ESE 255 then
            // enables every bit of the event status register.
            Assert.Equal("1", Send("SYST:LOCK:REQ?"));
            Send("*ESE 255");
        }

        public Task DisposeAsync()
        {
            Device.Dispose();
            return Task.CompletedTask;
        }

        public string Send(string line) => Encoding.ASCII.GetString(Parser.Parse(line, Device, true).ToArray()).TrimEnd('\n');
    }

    [Theory]
    [InlineData("SENS:FREQ:STAR 1E3", 1e3)]
    [InlineData("FREQ:STAR 2E3", 2e3)]
    [InlineData("sense:frequency:start 3e3", 3e3)]
    [InlineData("SENS1:FREQ:STAR 4E3", 4e3)]
    public void HeaderWithOrWithoutTheOptionalSenseNodeReachesItsCommand(string line, double expected)
    {
        // The device is shared, so every case overwrites the start frequency and then reads it
        // back through the full header. Lowercase long forms and the channel suffix 1 reach the
        // same command.
        connected.Send(line);

        Assert.Equal(expected, double.Parse(connected.Send("SENS:FREQ:STAR?"), CultureInfo.InvariantCulture));
        Assert.Equal("0,\"No error\"", connected.Send("SYST:ERR?"));
    }

    [Fact]
    public void ChannelAboveTheSupportedOneIsRefused()
    {
        // The device has only one channel, so the suffix 2 queues error -201 instead of changing
        // the start frequency.
        connected.Send("SENS2:FREQ:STAR 1E3");

        Assert.StartsWith("-201,", connected.Send("SYST:ERR?"));
    }

    [Theory]
    [InlineData("2.5MAHZ", MeasurementUnits.Hertz, 2.5e6)]
    [InlineData("5MS", MeasurementUnits.Seconds, 5e-3)]
    [InlineData("-10DBM", MeasurementUnits.dBm, -10)]
    [InlineData("1E6", MeasurementUnits.Ohm, 1e6)]
    public void NumberWithUnitAndPrefixIsScaled(string argument, MeasurementUnits unit, double expected)
    {
        // In SCPI, MA is the prefix for mega and M is the prefix for milli, so 2.5MAHZ scales to
        // 2.5e6 Hz and 5MS to 5e-3 s. A bare number such as 1E6 is taken as it stands. The
        // comparison uses 9 decimal places.
        Assert.True(ParameterChecker.TryCheckForValueWithUnits(connected.Device, argument, out var value, false, unit));

        Assert.Equal(expected, value, 9);
    }

    [Fact]
    public void TwoSourceAttenuationsAreReadBackInTheirOrder()
    {
        // Both attenuations are packed into a single register value, and unpacking it must return
        // them in their original order.
        var register = ParameterChecker.ConvertToDeviceSourceAttenuation(1.5, 10);

        Assert.Equal([1.5, 10], ParameterChecker.ConvertFromDeviceSourceAttenuation<double[]>(register));
    }

    [Fact]
    public void WordsWithEqualShortAndLongFormsCanBeLookedUp()
    {
        // LIST, OPEN and REAL are the same string in their short and long forms, and each must
        // still be found as a key.
        Assert.Equal(PowerModes.List, DictionaryEntries.PowerModeDictionary["LIST"]);
        Assert.Equal(CalibrationOptions.Open, DictionaryEntries.ImpedanceCalibrationDictionary["OPEN"]);
        Assert.Equal(ResultsFormats.Real, DictionaryEntries.ResultsDictionary["REAL"]);
    }
}
