/*
 * Exercises the system configuration code against files below BoardFolders.Root: the ifupdown and
 * resolver files written from IPv4 and IPv6 settings, the configuration blocks found to differ
 * from the settings file, the log-settings event raised by LoggerSettings.Write, and a factory
 * reset handled by the whole program in a child process. Most tests first serialize their own
 * settings, because the comparison and the reset work from what the settings file holds. The
 * expected file contents are given line by line, so any change of spacing or order in the writers
 * fails these tests.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.SystemConfiguration;
using SolbeLor.Embedded.SystemConfiguration.Settings;
using SolbeLor.Embedded.XmlConversionValidation.Helper;
using SolbeLor.Tests.EmbeddedHelper;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using Xunit;
using NetworkInterface = SolbeLor.Embedded.Helper.Network.NetworkInterface;

namespace SolbeLor.Tests.SystemConfiguration;

public class SystemConfigurationTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the folders for the network files and the log
    /// files exist before every test.
    /// </summary>
    public SystemConfigurationTests()
    {
        Directory.CreateDirectory(Path.Combine(BoardFolders.Root, "etc/network"));
        Directory.CreateDirectory(Path.Combine(BoardFolders.Root, "var/log"));
    }

    [Fact]
    public void NetworkFilesAreWrittenForStaticAndForDhcpSettings()
    {
        var settings = new Settings();
        settings.EthernetConfiguration.Ipv4Settings = new Ipv4Settings
        {
            Mode = InterfaceModeIpv4.Static, Ip = "192.168.10.5", SubnetMask = "255.255.255.0", DefaultGateway = "192.168.10.1",
            DnsAddress1 = "192.168.10.53", DnsAddress2 = string.Empty
        };
        settings.EthernetConfiguration.Ipv6Settings = new Ipv6Settings
        {
            Mode = InterfaceModeIpv6.Static, Ip = "fd00::5", SubnetMask = "ffff:ffff:ffff:ffff::", DefaultGateway = "fd00::1"
        };
        SettingsContainer.Serialize(settings);

        NetworkSettings.WriteIpv4(settings.EthernetConfiguration.Ipv4Settings, NetworkInterface.Ethernet);
        NetworkSettings.WriteIpv6(settings.EthernetConfiguration.Ipv6Settings, NetworkInterface.Ethernet);

        // The IPv6 mask ffff:ffff:ffff:ffff:: has four full 16-bit groups and is written as prefix
        // length 64; the IPv4 stanza comes first and both share one auto line.
        Assert.Equal(
            [
                "auto eth0", "iface eth0 inet static", "    address 192.168.10.5", "    netmask 255.255.255.0", "    gateway 192.168.10.1",
                "iface eth0 inet6 static", "    address fd00::5", "    netmask 64",
                "    pre-up sysctl -w net.ipv6.conf.eth0.disable_ipv6=0", "    gateway fd00::1"
            ], File.ReadAllLines(CommonBodeDefinitions.IfUpDownConfigFile));
        // The empty second DNS address adds no nameserver line.
        Assert.Equal(["nameserver 192.168.10.53"], File.ReadAllLines(CommonBodeDefinitions.ResolvConfigFile));

        // Default settings mean DHCP for IPv4 and automatic IPv6, as the next assertion shows.
        var dhcp = new Settings().EthernetConfiguration;
        NetworkSettings.WriteIpv4(dhcp.Ipv4Settings, NetworkInterface.Ethernet);
        NetworkSettings.WriteIpv6(dhcp.Ipv6Settings, NetworkInterface.Ethernet);

        // The static lines are gone, so each write replaces the interface file rather than
        // appending to it.
        Assert.Equal(
            ["auto eth0", "iface eth0 inet dhcp", "iface eth0 inet6 auto", "    pre-up sysctl -w net.ipv6.conf.eth0.disable_ipv6=0"],
            File.ReadAllLines(CommonBodeDefinitions.IfUpDownConfigFile));

        // IPv6 mode None drops the whole inet6 stanza, the sysctl line included, while the IPv4
        // part stays.
        dhcp.Ipv6Settings.Mode = InterfaceModeIpv6.None;
        NetworkSettings.WriteIpv6(dhcp.Ipv6Settings, NetworkInterface.Ethernet);
        Assert.Equal(["auto eth0", "iface eth0 inet dhcp"], File.ReadAllLines(CommonBodeDefinitions.IfUpDownConfigFile));
    }

    [Fact]
    public void WhichBlockHasChangedNamesExactlyTheChangedBlocks()
    {
        // Default settings in the file are the base against which WhichBlockHasChanged compares.
        SettingsContainer.Serialize(new Settings());

        // Equal settings give no flag at all.
        Assert.Equal(default, ConfigurationCompare.WhichBlockHasChanged(new Settings()));

        var changed = new Settings();
        changed.LedConfiguration.StatusLedColor = "#FF8000";
        changed.EthernetConfiguration.Ipv4Settings.Mode = InterfaceModeIpv4.Static;
        // Each changed block adds its own flag, so two edits in different blocks give the OR of
        // both.
        Assert.Equal(ConfigurationBlocks.Led | ConfigurationBlocks.Ethernet, ConfigurationCompare.WhichBlockHasChanged(changed));

        changed = new Settings();
        changed.ScpiRunnerSettings.AutoStart = ScpiAutoStart.Disabled;
        changed.LogConfiguration[CommonBodeDefinitions.SystemConfigurationLogName].LogLevel = LogLevel.Debug;
        // A change of AutoStart sets ScpiRunnerAutoStart and also ScpiRunner, so one edit can mark
        // two blocks.
        Assert.Equal(ConfigurationBlocks.ScpiRunner | ConfigurationBlocks.ScpiRunnerAutoStart | ConfigurationBlocks.Log,
            ConfigurationCompare.WhichBlockHasChanged(changed));
    }

    [Fact]
    public void LogSettingsChangeRaisesTheEventOfTheNamedLogger()
    {
        var key = CommonBodeDefinitions.SystemConfigurationLogName;
        using var received = new BlockingCollection<LogSettings>();
        using var changedEvent = new GlobalSystemEvent<LogSettings>(CommonBodeDefinitions.SystemLogSettingsChangedEventId);
        changedEvent.Raised += (_, settings) => received.Add(settings);
        // Builds a dictionary with the system configuration logger as its only entry, at the given
        // level.
        LogSettingsDictionary Dictionary(LogLevel level) =>
            new(new Dictionary<string, LogSettings> { { key, new LogSettings(DefaultSettingsDefinition.SystemConfigurationLogger) { LogLevel = level } } });

        LoggerSettings.Write(Dictionary(LogLevel.Debug));
        // The wait of up to 10 s leaves time for the event to come back through the system-wide
        // event before it is taken.
        Assert.True(received.TryTake(out var first, 10000));
        Assert.Equal(LogLevel.Debug, first.LogLevel);

        // Writing Debug again raises nothing: the next event taken is Error and no further one
        // arrives within 500 ms, so only a changed level leads to an event.
        LoggerSettings.Write(Dictionary(LogLevel.Debug));
        LoggerSettings.Write(Dictionary(LogLevel.Error));
        Assert.True(received.TryTake(out var second, 10000));
        Assert.Equal(LogLevel.Error, second.LogLevel);
        Assert.False(received.TryTake(out _, 500));
    }

    /// <summary>
    /// Runs the program as a second process whose shell only records the command lines (host name,
    /// u-boot environment, interface restarts) and raises the factory reset from this one.
    /// </summary>
    [BoardUsersFact]
    public void FactoryResetEventLeavesTheDefaultSettingsAndRaisesLoadSettings()
    {
        var changed = new Settings();
        changed.LedConfiguration.StatusLedColor = "#FF8000";
        changed.LogConfiguration[CommonBodeDefinitions.SystemConfigurationLogName].LogLevel = LogLevel.Debug;
        // The LED and log changes make the file differ from the defaults, so the reset has
        // something to undo.
        SettingsContainer.Serialize(changed);
        var shell = Directory.CreateTempSubdirectory("solbelor-shell-").FullName;
        // The script named ash appends its second argument to the commands file, so every command
        // the program hands to ash is recorded and none is run.
        File.WriteAllText(Path.Combine(shell, "ash"), $"#!/bin/sh\necho \"$2\" >> {shell}/commands\n");
        // Without the execute bit the script could not be started through PATH.
        File.SetUnixFileMode(Path.Combine(shell, "ash"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var log = Path.Combine(CommonBodeDefinitions.PathToLog, CommonBodeDefinitions.SystemConfigurationLogFileName);
        // Removing the old log keeps the wait below from seeing an up-and-running message of an
        // earlier run.
        File.Delete(log);
        using var loaded = new BlockingCollection<ConfigurationBlocks>();
        using var loadSettingsEvent = new GlobalSystemEvent<ConfigurationBlocks>(CommonBodeDefinitions.WebInterfaceLoadSettingsEventId);
        loadSettingsEvent.Raised += (_, blocks) => loaded.Add(blocks);

        // The shell folder goes first in PATH, so the child finds the recording ash before any
        // other.
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { "exec", typeof(Program).Assembly.Location },
            Environment = { ["PATH"] = shell + ":" + Environment.GetEnvironmentVariable("PATH") }
        };
        using var process = Process.Start(startInfo)!;
        try
        {
            var upAndRunning = string.Format(LogMessages.SysConfig_UpAndRunning_, "SystemConfiguration");
            // Polls every 100 ms; the test fails when the child has ended or 30 s have passed
            // without the message.
            for (var wait = 0; !(File.Exists(log) && File.ReadAllText(log).Contains(upAndRunning)); wait += 100)
            {
                Assert.False(process.HasExited || wait > 30000, "not up and running");
                Thread.Sleep(100);
            }

            // Raised only after the child logs that it is up, so its listener for the reset is in
            // place.
            new GlobalSystemEvent(CommonBodeDefinitions.WebInterfaceResetToFactoryDefaultEventId).Raise();

            Assert.True(loaded.TryTake(out var blocks, 30000));
            // After the reset the program asks the web interface to reload AllAfterReset.
            Assert.Equal(ConfigurationBlocks.AllAfterReset, blocks);
            var settings = SettingsContainer.Deserialize();
            // Creation date and time are copied from the file because they are set when the
            // settings are written; every other value must equal a fresh Settings.
            Assert.Equal(XmlConversionHelper.ObjectToXml(new Settings { CreationDate = settings.CreationDate, CreationTime = settings.CreationTime }),
                XmlConversionHelper.ObjectToXml(settings));
            // The reset sets the u-boot variable data_reset through fw_setenv, as the recorded
            // commands show.
            Assert.Contains("fw_setenv data_reset true", File.ReadAllLines(Path.Combine(shell, "commands")));
        }
        finally
        {
            // The program keeps running after the reset, so it is killed here, also when an
            // assertion has failed.
            process.Kill();
            Directory.Delete(shell, true);
        }
    }
}
