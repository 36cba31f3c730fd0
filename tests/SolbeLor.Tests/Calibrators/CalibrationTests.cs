using System.Numerics;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCalibrator.MemoryMapping;
using SolbeLor.BaseCalibrator.ReferenceStandards;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.Bode100.Calibrator.MemoryMapping;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.EmbeddedDevice;
using SolbeLor.Tests.EmbeddedHelper;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;
using Xunit;
using Bode100Files = SolbeLor.Bode100.MidLayer.FileResources.Files;
using Bode500Files = SolbeLor.EmbeddedDevice.FileResources.Files;

namespace SolbeLor.Tests.Calibrators;

/// <summary>
/// The factory calibration: over SCPI on the Bode 500 test device, whose calibration file is the
/// default document with the board's serial number, and the flash image of a Bode 100.
/// </summary>
public sealed class CalibrationTests : IAsyncLifetime
{
    private readonly ScpiParser parser = new();
    private readonly ScpiDevice device = new();
    private readonly string profile = Directory.CreateTempSubdirectory("solbelor-profile-").FullName;

    /// <summary> Where the test device keeps its calibration (its path is written with backslashes) </summary>
    private string TestDeviceCalibrationFile => profile + @"\SolbeLor\BodeAnalyzer\Devices\DeviceCalibration.Bode500";

    public async Task InitializeAsync()
    {
        // Calibrating is allowed while the board's calibration file exists and can be written.
        File.WriteAllBytes(Path.Combine(BoardFolders.DataFlash, "calibration.xml"), Bode500Files.TestCalibrationData);
        Environment.SetEnvironmentVariable("ALLUSERSPROFILE", profile);
        var document = XDocument.Parse(Encoding.UTF8.GetString(Bode500Files.TestCalibrationData).TrimStart('\uFEFF'));
        document.Descendants("BoardSerial").Single().SetAttributeValue("Value", Bode500R1Device.BoardSerialNumber.Value);
        document.Save(TestDeviceCalibrationFile);

        Bode500Device.IsTestEngineAvailable = true;
        await parser.SetupCommandTreeAsync();
        await device.ConnectToDeviceAsync(CommonDefinitions.Bode500TestDeviceSerialNumber);
        // The previous test's device releases the instrument asynchronously.
        foreach (var line in new[] { "SYST:LOCK:REQ?", "CAL:ACT:REQ?" })
        {
            var answer = Send(line);
            for (var i = 0; i < 50 && answer != "1"; i++)
            {
                await Task.Delay(100);
                answer = Send(line);
            }

            Assert.Equal("1", answer);
        }
        Send("*ESE 255");
        Send("CALC:PAR:DEF CAL");
        Assert.Equal("1", Send("*OPC?"));
    }

    public Task DisposeAsync()
    {
        device.Dispose();
        Environment.SetEnvironmentVariable("ALLUSERSPROFILE", null);
        Directory.Delete(profile, true);
        return Task.CompletedTask;
    }

    private string Send(string line) => Encoding.ASCII.GetString(parser.Parse(line, device, true).ToArray()).TrimEnd('\n');

    [Fact]
    public void ClockCalibrationIsWrittenToTheCalibrationFileOfTheBode500()
    {
        Send("CAL:CLOC:VOLT 0.5");
        Send("CAL:CLOC:SET 10MAHZ");
        Assert.Equal("1", Send("*OPC?"));
        Send("CAL:CLOC:EXEC 10.00002MAHZ");
        Assert.Equal("1", Send("*OPC?"));
        Send("CAL:RES:WFIL");
        Assert.Equal("1", Send("*OPC?"));

        Assert.Equal("0,\"No error\"", Send("SYST:ERR?"));
        var written = XDocument.Load(TestDeviceCalibrationFile);
        Assert.Equal("2", written.Descendants("QuartzFrequencyDeviation").Single().Attribute("Value")!.Value);
    }

    [Fact]
    public void FailedStepIsReportedAsCalibrationError()
    {
        // The test device measures the same signal AC and DC coupled: no AC coupling to find.
        Send("CAL:ACHP:EXEC");
        Assert.Equal("1", Send("*OPC?"));

        Assert.StartsWith("-340,", Send("SYST:ERR?"));
    }

    [Fact]
    public void RosenbergerOpenReflectsPlusOneAtZeroDelay()
    {
        var (_, open, load) = new Rosenberger().CalculateReferenceValues(1e6);

        Assert.Equal(Complex.One, open);
        Assert.Equal(Complex.Zero, load);
    }

    [Fact]
    public void AttenuatorResultsOfBothChannelsAnswerOnABode100()
    {
        // The SCPI attenuator results of a Bode 100 calibrator, whose mapping holds the attenuator
        // table (the Bode 500's has none); its test engine may not calibrate, so the calibrator
        // stands for one that gives the mapping as its results.
        var engine = new TestEngine(Bode100Files.CalibrationR1, CommonDefinitions.Bode100TestDeviceSerialNumber, DeviceType.Bode100R1);
        var calibrator = DispatchProxy.Create<ICalibrator, CalibratorResults>();
        ((CalibratorResults)(object)calibrator).Results = Bode100Mapping(engine, null);
        var results = new ChannelAttenuatorCalibrationResults(calibrator);

        Assert.NotNull(results.AudioFrequencyDeviation(1, 1));
        Assert.NotNull(results.AudioFrequencyDeviation(2, 1));
    }

    public class CalibratorResults : DispatchProxy
    {
        internal MemoryMappingBase? Results { get; set; }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.Name == "get_Results" ? Results : throw new NotSupportedException(targetMethod.Name);
    }

    private static Bode100R1MemoryMapping Bode100Mapping(TestEngine engine, string? image)
    {
        var mapping = new Bode100R1MemoryMapping(engine)
        {
            InputAttenuatorCalibrationFrequencies = [70, 1e3],
            GainPhaseCalibrationFrequencies = [],
            AfChannelCalibrationFrequencies = [],
            RfChannelCalibrationFrequencies = [],
            ImpedanceCalibrationFrequencies = []
        };
        if (image != null)
        {
            mapping.ReadFromFile(image);
        }

        mapping.Initialize();
        return mapping;
    }

    [Fact]
    public void ValuesOfABode100AreWrittenToItsImageAtTheirAddresses()
    {
        // The flash image of a Bode 100 (the test engine keeps it; only a USB engine writes it to
        // the device), as the calibrator writes it to a file.
        var engine = new TestEngine(Bode100Files.CalibrationR1, CommonDefinitions.Bode100TestDeviceSerialNumber, DeviceType.Bode100R1);
        var image = Path.Combine(profile, "bode100.bin");
        File.WriteAllBytes(image, Bode100Files.CalibrationR1);
        var mapping = Bode100Mapping(engine, image);

        mapping.ClockDeviation = -5;
        mapping.SourceAttenuatorDeviation5dB = 0.12;
        mapping.InputAttenuatorDeviationsCh1[1e3].ComplexValue = Complex.FromPolarCoordinates(2.0.ToMagnitude(), 0.5.ToRadian());
        mapping.WriteToFile(image);

        var written = File.ReadAllBytes(image);
        Assert.Equal(-5, (sbyte)written[32]);
        Assert.Equal(12, (sbyte)written[35]);
        // The second input attenuator entry: gain and phase in 0.001 dB and 0.001° from address 100.
        Assert.Equal(2000, BitConverter.ToInt16(written, 100));
        Assert.Equal(500, BitConverter.ToInt16(written, 102));
        var readBack = new Bode100R1MemoryMapping(engine);
        readBack.ReadFromFile(image);
        Assert.Equal(-5, readBack.ClockDeviation);
        Assert.Equal(0.12, readBack.SourceAttenuatorDeviation5dB, 9);
    }
}
