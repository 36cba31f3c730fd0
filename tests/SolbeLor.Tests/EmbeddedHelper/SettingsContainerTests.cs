/*
 * Checks that the settings container writes a Settings object to settings.xml in the data flash
 * folder and reads it back. A round trip of edited settings must pass the schema and give the same
 * XML. A file that fails the schema must be copied to settings.old and replaced by defaults. The
 * first settings object of the process must have rewritten the invalid USB file that BoardFolders
 * lays out with the USB defaults. All tests share the one data flash folder of the test process.
 */
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Embedded.XmlConversionValidation.Helper;
using SolbeLor.Tools.Common.Logging;
using Xunit;

namespace SolbeLor.Tests.EmbeddedHelper;

public class SettingsContainerTests
{
    private static string SettingsFile => Path.Combine(BoardFolders.DataFlash, "settings.xml");

    [Fact]
    public void SettingsAreReadBackAsWrittenAndValidate()
    {
        // Values differ from the defaults in several sections, so a section that is written or
        // read wrongly changes the XML comparison below.
        var settings = new Settings();
        settings.SystemSettingsConfiguration.DeviceName = "bode-lab";
        settings.SystemSettingsConfiguration.Description = "bench 3";
        settings.WebInterfaceSettings.TransportSecurity = TransportSecurity.SecureOnly;
        settings.ScpiRunnerSettings.AutoStart = ScpiAutoStart.Disabled;
        settings.EthernetConfiguration.Ipv4Settings = new Ipv4Settings
        {
            Mode = InterfaceModeIpv4.Static, Ip = "127.0.0.10", SubnetMask = "255.255.255.0", DefaultGateway = "127.0.0.1",
            DnsAddress1 = "127.0.0.53", DnsAddress2 = string.Empty
        };
        settings.EthernetConfiguration.Ipv6Settings.Mode = InterfaceModeIpv6.Disabled;
        settings.UsbConfiguration.Ipv4Settings.Ip = "192.168.7.6";
        settings.LogConfiguration[CommonLogNames.LocalMeasurement].LogLevel = LogLevel.Debug;
        settings.LogConfiguration[CommonLogNames.SystemConfiguration].LogSaveUdp = true;
        settings.LogConfiguration[CommonLogNames.SystemConfiguration].UdpAddress = "127.0.0.1";
        // Adds a log entry under a key of its own; it must come back from the file with its level
        // Error.
        settings.LogConfiguration["scpiRunner"] = new LogSettings("SCPI Logger", "scpi.log", false, string.Empty, 9992, LogLevel.Error);
        settings.LedConfiguration.StatusLedColor = "#FF8000";
        settings.LedConfiguration.BrightnessPowerStatus = 40;
        settings.LedConfiguration.Channel2.Brightness1MegaOhm = 25;
        settings.UserConfiguration.IsFirstLogin = false;
        settings.UserConfiguration.Password = "hash";

        SettingsContainer.Serialize(settings);

        // Checks the text on disk, not the object, against the schema; the helper's error message
        // explains a failure.
        Assert.True(XmlValidationHelper.ValidateXml(File.ReadAllText(SettingsFile)), XmlValidationHelper.ErrorMessage);
        var read = SettingsContainer.Deserialize(true);
        // Comparing the serialized forms checks every serialized property at once.
        Assert.Equal(XmlConversionHelper.ObjectToXml(settings), XmlConversionHelper.ObjectToXml(read));
        Assert.Equal(LogLevel.Error, read.LogConfiguration["scpiRunner"].LogLevel);
        // Edits of one settings object leave the defaults of the next one as they were.
        Assert.Equal(DefaultSettingsDefinition.LogSettingsLogLevel, new Settings().LogConfiguration[CommonLogNames.LocalMeasurement].LogLevel);
    }

    /// <summary>
    /// Replacing the file gives it to the board's users, so the test needs them and root.
    /// </summary>
    [BoardUsersFact]
    public void BrokenSettingsFileIsBackedUpAndReplacedByDefaults()
    {
        // The Unknown element makes the file fail the schema.
        const string broken = "<Bode500-Settings><Version>2</Version><Unknown /></Bode500-Settings>";
        File.WriteAllText(SettingsFile, broken);

        var read = SettingsContainer.Deserialize(true);

        // The backup must hold the broken text unchanged.
        Assert.Equal(broken, File.ReadAllText(Path.Combine(BoardFolders.DataFlash, "settings.old")));
        Assert.True(XmlValidationHelper.ValidateXml(File.ReadAllText(SettingsFile)), XmlValidationHelper.ErrorMessage);
        // Creation date and time are taken from the read object so that time stamps of creation
        // cannot make the comparison with fresh defaults fail.
        Assert.Equal(XmlConversionHelper.ObjectToXml(new Settings { CreationDate = read.CreationDate, CreationTime = read.CreationTime }),
            XmlConversionHelper.ObjectToXml(read));
    }

    [Fact]
    public void BrokenUsbFileIsReplacedByTheUsbDefaults()
    {
        // The first settings object read the file that BoardFolders laid out.
        var usb = new Settings().UsbConfiguration.Ipv4Settings;

        Assert.Equal((InterfaceModeIpv4.Static, "192.168.7.2", "255.255.255.252", "192.168.7.1"),
            (usb.Mode, usb.Ip, usb.SubnetMask, usb.DefaultGateway));
        // The file on disk is rewritten too, not only the object, so it now passes the USB schema.
        var file = File.ReadAllText(Path.Combine(BoardFolders.DataFlash, "usbIpSettings.xml"));
        Assert.True(XmlValidationHelper.ValidateUsbIpXml(file), XmlValidationHelper.ErrorMessage);
        Assert.Equal("192.168.7.2", XmlConversionHelper.XmlStringToObject<Ipv4Settings>(file).Ip);
    }

    /// <summary>
    /// Keys into LogConfiguration as the settings use them.
    /// </summary>
    private static class CommonLogNames
    {
        public const string LocalMeasurement = "localMeasurement";
        public const string SystemConfiguration = "systemConfiguration";
    }
}
