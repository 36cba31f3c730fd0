/*
 * Checks settings XML handling by building settings documents from one template that varies the
 * version, the first logger's dictionary key and the IPv4 mode. It feeds them to the validation
 * helper, the version reader and the converter. ErrorMessage is static on the helper, so each
 * check of it must follow the ValidateXml call it describes.
 */
using System.Xml.Linq;
using SolbeLor.Embedded.XmlConversionValidation;
using SolbeLor.Embedded.XmlConversionValidation.Helper;
using Xunit;

namespace SolbeLor.Tests.XmlConversion;

public class SettingsConversionTests
{
    /// <summary>
    /// The closing quotes set how much indentation the raw string strips, so the XML declaration
    /// lands at column zero, where XML requires it for parsing.
    /// </summary>
    private static string SettingsFile(string version, string loggerKey, string ipv4Mode = "Static") => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <Bode500-Settings>
          <Version>{version}</Version>
          <CreationDate>2026-12-14</CreationDate>
          <CreationTime>10:00:00</CreationTime>
          <SystemSettingsConfiguration><DeviceName>board</DeviceName><Description>lab</Description></SystemSettingsConfiguration>
          <WebInterfaceSettings><TransportSecurity>SecurePreferHttps</TransportSecurity></WebInterfaceSettings>
          <ScpiRunnerSettings><AutoStart>AdvertisementAndService</AutoStart></ScpiRunnerSettings>
          <EthernetConfiguration>
            <Ipv4Settings><Mode>{ipv4Mode}</Mode><Ip>127.0.0.2</Ip><SubnetMask>255.0.0.0</SubnetMask></Ipv4Settings>
            <Ipv6Settings><Mode>AutoConfiguration</Mode></Ipv6Settings>
          </EthernetConfiguration>
          <LogConfiguration>
            <Dictionary TKey="System.String" TValue="SolbeLor.Embedded.Helper.Configuration.Models.LogSettings">
              <item key="{loggerKey}"><LogSettings><LoggerName>Measurement Host Logger</LoggerName><LogFilename>measurementHost.log</LogFilename><LogSaveUdp>false</LogSaveUdp><UdpPort>9999</UdpPort><LogLevel>Info</LogLevel></LogSettings></item>
              <item key="systemConfiguration"><LogSettings><LoggerName>System Configuration Logger</LoggerName><LogLevel>Warning</LogLevel></LogSettings></item>
            </Dictionary>
          </LogConfiguration>
          <LedConfiguration><StatusLedColor>#00ff00</StatusLedColor><BrightnessSourceOn>0.5</BrightnessSourceOn></LedConfiguration>
          <UserConfiguration><IsFirstLogin>false</IsFirstLogin><Username>admin</Username></UserConfiguration>
        </Bode500-Settings>
        """;

    [Fact]
    public void CurrentSettingsFileValidatesAndAWrongOneIsRefused()
    {
        // ErrorMessage is passed as the assertion's message, so a failure shows why validation
        // refused the file.
        Assert.True(XmlValidationHelper.ValidateXml(SettingsFile("2", "localMeasurement")), XmlValidationHelper.ErrorMessage);
        Assert.Equal("2", XmlConversionHelper.GetXmlSettingsVersion(SettingsFile("2", "localMeasurement")));

        // An IPv4 mode of "Sometimes" must be refused; ErrorMessage is then read right away,
        // before another validation can overwrite it.
        Assert.False(XmlValidationHelper.ValidateXml(SettingsFile("2", "localMeasurement", "Sometimes")));
        Assert.NotEmpty(XmlValidationHelper.ErrorMessage);
        // A version of 7 must be refused even though the rest of the document matches version 2.
        Assert.False(XmlValidationHelper.ValidateXml(SettingsFile("7", "localMeasurement")));
        Assert.False(XmlValidationHelper.ValidateXml("<Settings />"));
    }

    [Fact]
    public void VersionOneFileIsConvertedToVersionTwo()
    {
        // A version 1 file with key "measurementHost" is expected to come back with the key,
        // logger name and filename rewritten and the version set to 2.
        var (converted, changed) = SettingsConverter.Convert(SettingsFile("1", "measurementHost"), "1");

        Assert.True(changed);
        var document = XDocument.Parse(converted);
        Assert.Equal("2", document.Root!.Element("Version")!.Value);
        // Single throws unless exactly one item carries the new key, so a duplicated entry would
        // also fail here.
        var item = document.Descendants("item").Single(i => (string?)i.Attribute("key") == "localMeasurement");
        Assert.Equal("Local Measurement Logger", item.Descendants("LoggerName").Single().Value);
        Assert.Equal("localMeasurement.log", item.Descendants("LogFilename").Single().Value);
        Assert.True(XmlValidationHelper.ValidateXml(converted), XmlValidationHelper.ErrorMessage);

        Assert.False(SettingsConverter.Convert(SettingsFile("2", "localMeasurement"), "2").IsChanged);
        // A version 1 file without the "measurementHost" key yields an empty transformed string
        // rather than the input.
        Assert.Equal(string.Empty, SettingsConverter.Convert(SettingsFile("1", "otherLogger"), "1").TransformedXmlString);
    }

    [Fact]
    public void UsbNetworkFileValidates()
    {
        // The USB network check accepts a bare Ipv4Settings root and refuses other roots.
        Assert.True(XmlValidationHelper.ValidateUsbIpXml("<Ipv4Settings><Mode>Static</Mode><Ip>127.0.0.3</Ip><SubnetMask>255.255.255.0</SubnetMask></Ipv4Settings>"));
        Assert.False(XmlValidationHelper.ValidateUsbIpXml("<UsbIpConfiguration><Devices /></UsbIpConfiguration>"));
    }
}
