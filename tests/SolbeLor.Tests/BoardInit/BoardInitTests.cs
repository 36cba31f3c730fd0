using System.Diagnostics;
using System.Xml.Linq;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.Embedded.BoardInit;
using SolbeLor.Tests.EmbeddedHelper;
using Xunit;

namespace SolbeLor.Tests.BoardInit;

/// <summary>
/// BoardInit's production options as its Main runs them, on the board folders of
/// <see cref="BoardFolders"/> and the software TPM of stubs/Tpm2Lib.
/// </summary>
public class BoardInitTests
{
    [Fact]
    public async Task UsbIpAddressMakesASlash30NetworkWithThePcOneBelowAndRefusesAnAddressThatIsNotTheSecondHostOfOne()
    {
        // Without a settings file only the USB settings are written, no network configuration.
        File.Delete(CommonBodeDefinitions.DeviceSettingsFile);
        try
        {
            await Program.Main(["--setUsbIpAddress", "192.168.7.6"]);

            var usb = XDocument.Load(CommonBodeDefinitions.UsbIp4DefaultSettingsFile).Root!;
            Assert.Equal(("192.168.7.6", "192.168.7.5", "255.255.255.252", ""),
                ((string)usb.Element("Ip")!, (string)usb.Element("DefaultGateway")!, (string)usb.Element("SubnetMask")!,
                    (string)usb.Element("DnsAddress1")!));
            await Assert.ThrowsAsync<ArgumentException>(() => Program.Main(["--setUsbIpAddress", "192.168.7.8"]));
        }
        finally
        {
            // Back to the USB defaults, which the process keeps and other tests read.
            await Program.Main(["--setUsbIpAddress", "192.168.7.2"]);
        }
    }

    [Fact]
    public async Task WrittenTpmSerialIsShown()
    {
        await Program.Main(["-w", "654321", "--tpmAuthorizationCode", "production"]);

        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            await Program.Main(["-s"]);
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains("Read serial number: 654321", output.ToString());
    }

    /// <summary>
    /// Boot initialisation (-i) on a board whose TPM holds no serial: it runs in the board stand-in, which
    /// holds the SOM EEPROM on its I2C stand-in and whose network the program may change.
    /// </summary>
    [BoardUsersFact]
    public async Task BootWithoutTpmSerialServesTheProductionEndpoints()
    {
        // The board image's network folder and software version, which the boot copies into the variables.
        Directory.CreateDirectory(Path.Combine(BoardFolders.Root, "etc/network"));
        File.WriteAllText(Path.Combine(BoardFolders.Root, "etc/swversion"), "1.0.0");
        var start = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, "-i"])
        {
            Environment = { ["TPM_STANDIN_DIR"] = Directory.CreateTempSubdirectory("tpm-empty-").FullName },
        };
        using var boardInit = Process.Start(start)!;
        using var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080") };
        try
        {
            string date = string.Empty;
            for (var tries = 0; tries < 120 && date.Length == 0; tries++)
            {
                try
                {
                    date = await client.GetStringAsync("/getdate");
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(500);
                }
            }

            Assert.InRange(DateTime.Parse(date.Trim('"')), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            var serial = SolbeLor.Embedded.Helper.FileAccess.ReadSerial();
            Assert.Equal(((int)DeviceStatus.Ready).ToString(), await client.GetStringAsync($"/device/{serial}/status"));
        }
        finally
        {
            boardInit.Kill(true);
        }
    }
}
