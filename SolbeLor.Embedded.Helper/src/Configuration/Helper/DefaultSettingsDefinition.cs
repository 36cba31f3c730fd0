using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.Helper.Configuration.Helper;

/// <summary>
/// Factory defaults of the device settings.
/// </summary>
public static class DefaultSettingsDefinition
{
    #region System, web interface, SCPI runner, user

    public static readonly string SystemSettingsDescription = string.Empty;

    /// <summary>
    /// Also the transport of the management host, whose clients compare with this value.
    /// </summary>
    public static readonly TransportSecurity TransportSecurity = TransportSecurity.InsecureHttp;

    public static readonly ScpiAutoStart ScpiRunnerSettingsAutoStart = ScpiAutoStart.AdvertisementAndService;

    public static readonly bool UserSettingsIsFirstLogin = true;
    public static readonly string UserSettingsUsername = "admin";
    /// <summary>
    /// No password: the first login asks for one.
    /// </summary>
    public static readonly string UserSettingsPassword = string.Empty;
    public static readonly bool UserSettingsIsLoginRequired = true;

    #endregion

    #region Network

    public static readonly InterfaceModeIpv4 Ipv4SettingsMode = InterfaceModeIpv4.Dhcp;
    public static readonly string Ipv4SettingsIp = string.Empty;
    public static readonly string Ipv4SettingsSubnetMask = string.Empty;
    public static readonly string Ipv4SettingsDefaultGateway = string.Empty;
    public static readonly string Ipv4SettingsDnsAddress1 = string.Empty;
    public static readonly string Ipv4SettingsDnsAddress2 = string.Empty;

    public static readonly InterfaceModeIpv6 Ipv6SettingsMode = InterfaceModeIpv6.AutoConfiguration;
    public static readonly string Ipv6SettingsIp = string.Empty;
    public static readonly string Ipv6SettingsSubnetMask = string.Empty;
    public static readonly string Ipv6SettingsDefaultGateway = string.Empty;
    public static readonly string Ipv6SettingsDnsAddress1 = string.Empty;
    public static readonly string Ipv6SettingsDnsAddress2 = string.Empty;

    /// <summary>
    /// The USB link is a /30 network: the PC (gateway) is its first address, the device the second.
    /// </summary>
    public static readonly InterfaceModeIpv4 Ipv4BackupSettingsModeUsb = InterfaceModeIpv4.Static;
    public static readonly string Ipv4BackupSettingsIpUsb = "192.168.7.2";
    public static readonly string Ipv4BackupSettingsDefaultGatewayUsb = "192.168.7.1";
    public static readonly string Ipv4BackupSettingsSubnetMaskUsb = "255.255.255.252";

    #endregion

    #region LED (brightness in percent)

    public static readonly string LedSettingsStatusLedColor = "#005596";
    public static readonly double LedSettingsBrightnessSourceOn = 100;
    public static readonly bool LedSettingsUseColoredButtons = false;
    public static readonly double LedSettingsBrightnessPowerStatus = 100;
    public static readonly double LedSettingsInputChannelBrightness50Ohm = 100;
    public static readonly double LedSettingsInputChannelBrightness1MegaOhm = 100;

    #endregion

    #region Log

    public static readonly string LogSettingsLoggerName = "Logger";
    public static readonly string LogSettingsLogFileName = "logger.log";
    public static readonly bool LogSettingsLogSaveUpd = false;
    public static readonly string LogSettingsIpAddress = string.Empty;
    public static readonly int LogSettingsUdpPort = 9991;
    public static readonly LogLevel LogSettingsLogLevel = LogLevel.Info;

    /// <summary>
    /// Default of the measurement host logger; the settings hold copies of it.
    /// </summary>
    public static readonly LogSettings LocalMeasurementHostLogger = new("Local Measurement Logger",
        CommonBodeDefinitions.LocalMeasurementLogFileName, LogSettingsLogSaveUpd, LogSettingsIpAddress,
        (ushort)LogSettingsUdpPort, LogSettingsLogLevel);

    /// <summary>
    /// Default of the logger of the system programs; the settings hold copies of it.
    /// </summary>
    public static readonly LogSettings SystemConfigurationLogger = new("System Configuration Logger",
        CommonBodeDefinitions.SystemConfigurationLogFileName, LogSettingsLogSaveUpd, LogSettingsIpAddress,
        (ushort)LogSettingsUdpPort, LogSettingsLogLevel);

    #endregion
}
