using System.Xml.Linq;
using SolbeLor.BaseCommon;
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
    public async Task UsbIpAddressMakesASlash30NetworkWithThePcOneBelowAndRefusesAnOddAddress()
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
            await Assert.ThrowsAsync<ArgumentException>(() => Program.Main(["--setUsbIpAddress", "192.168.7.7"]));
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
}
