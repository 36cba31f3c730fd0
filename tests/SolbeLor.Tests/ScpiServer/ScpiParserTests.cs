using System.Text;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;
using Xunit;

namespace SolbeLor.Tests.ScpiServer;

/// <summary>
/// The parser and the status registers without an instrument: headers are found or refused, errors
/// land in the queue and in *ESR?, and numbers with units are read.
/// </summary>
public class ScpiParserTests
{
    private const int CommandErrorBit = 0x20;
    private const int ExecutionErrorBit = 0x10;

    private static async Task<ScpiParser> CreateParserAsync()
    {
        var parser = new ScpiParser();
        await parser.SetupCommandTreeAsync();
        return parser;
    }

    private static string Send(ScpiParser parser, ScpiDevice device, string line) =>
        Encoding.ASCII.GetString(parser.Parse(line, device, true).ToArray()).TrimEnd('\n');

    [Fact]
    public async Task UnknownHeaderIsQueuedAsUndefinedHeaderAndSetsTheCommandErrorBit()
    {
        var parser = await CreateParserAsync();
        using var device = new ScpiDevice();
        Send(parser, device, "*ESR?");

        Assert.Equal(string.Empty, Send(parser, device, "SENS:FREQ:STRT 1E3"));

        Assert.Equal(CommandErrorBit, int.Parse(Send(parser, device, "*ESR?")) & CommandErrorBit);
        Assert.StartsWith("-113,", Send(parser, device, "SYST:ERR?"));
        Assert.Equal("0,\"No error\"", Send(parser, device, "SYST:ERR?"));
    }

    [Theory]
    [InlineData("SENS:FREQ:STAR 1E3")]
    [InlineData("FREQ:STAR 1E3")]
    [InlineData("sense:frequency:start 1e3")]
    [InlineData("SENS1:FREQ:STAR 1E3")]
    public async Task HeaderWithOrWithoutTheOptionalSenseNodeReachesItsCommand(string line)
    {
        var parser = await CreateParserAsync();
        using var device = new ScpiDevice();
        Send(parser, device, "*ESR?");

        Send(parser, device, line);

        // Found, and refused only because no instrument is connected: an execution error (-240).
        var eventStatus = int.Parse(Send(parser, device, "*ESR?"));
        Assert.Equal(ExecutionErrorBit, eventStatus & (ExecutionErrorBit | CommandErrorBit));
        Assert.StartsWith("-240,", Send(parser, device, "SYST:ERR?"));
    }

    [Fact]
    public async Task RelativeCommandAfterSemicolonStaysInTheSubsystem()
    {
        var parser = await CreateParserAsync();
        using var device = new ScpiDevice();

        Send(parser, device, "SENS:FREQ:STAR 1E3;STOP 1E6");

        Assert.Equal("2", Send(parser, device, "SYST:ERR:COUN?"));
        Assert.Equal(new[] { "-240", "-240" }, Send(parser, device, "SYST:ERR:ALL?").Split(',').Where(p => p.StartsWith('-')));
    }

    [Fact]
    public async Task ChannelAboveTheSupportedOneIsRefused()
    {
        var parser = await CreateParserAsync();
        using var device = new ScpiDevice();

        Send(parser, device, "SENS2:FREQ:STAR 1E3");

        Assert.StartsWith("-201,", Send(parser, device, "SYST:ERR?"));
    }

    [Theory]
    [InlineData("1KHZ", MeasurementUnits.Hertz, 1e3)]
    [InlineData("2.5MAHZ", MeasurementUnits.Hertz, 2.5e6)]
    [InlineData("5MS", MeasurementUnits.Seconds, 5e-3)]
    [InlineData("-10DBM", MeasurementUnits.dBm, -10)]
    [InlineData("1E6", MeasurementUnits.Ohm, 1e6)]
    [InlineData("3uhz", MeasurementUnits.Hertz, 3e-6)]
    public void NumberWithUnitAndPrefixIsScaled(string argument, MeasurementUnits unit, double expected)
    {
        using var device = new ScpiDevice();

        Assert.True(ParameterChecker.TryCheckForValueWithUnits(device, argument, out var value, false, unit));

        Assert.Equal(expected, value, 9);
    }

    [Fact]
    public void WordsWithEqualShortAndLongFormsCanBeLookedUp()
    {
        Assert.Equal(PowerModes.List, DictionaryEntries.PowerModeDictionary["LIST"]);
        Assert.Equal(CalibrationOptions.Open, DictionaryEntries.ImpedanceCalibrationDictionary["OPEN"]);
        Assert.Equal(ResultsFormats.Real, DictionaryEntries.ResultsDictionary["REAL"]);
    }
}
