using System.Net;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.Helper;

/// <summary>
/// Logging of the embedded programs: a log file under the log folder of the board, optionally the
/// console and a UDP log viewer, set up through <see cref="StandardLogger"/>.
/// </summary>
public static class Logging
{
    /// <summary>
    /// Sets up the logger of a system program with the system log settings of the settings file.
    /// </summary>
    /// <param name="fileName">The log file (a name within the log folder, or a path)</param>
    public static void SetupLogger(string fileName)
    {
        var settings = File.Exists(CommonBodeDefinitions.DeviceSettingsFile) &&
                       SettingsContainer.Deserialize().LogConfiguration
                           .TryGetValue(CommonBodeDefinitions.SystemConfigurationLogName, out var stored)
            ? stored
            : new LogSettings(Configuration.Helper.DefaultSettingsDefinition.SystemConfigurationLogger);
        UpdateLoggerSettings(settings, fileName);
    }

    /// <summary>
    /// Sets up the logger.
    /// </summary>
    /// <param name="fileName">The log file (a name within the log folder, or a path)</param>
    /// <param name="level">The lowest level that is logged</param>
    /// <param name="udpPort">The port of the UDP log viewer; null sends nothing</param>
    /// <param name="udpIp">The address of the UDP log viewer; null or invalid is this machine</param>
    /// <param name="includeSourceInfo">Writes the call site with file and line</param>
    /// <param name="logToConsole">Also logs to the console</param>
    public static void SetupLogger(string fileName, LogLevel level, int? udpPort = null, string? udpIp = null,
        bool includeSourceInfo = true, bool logToConsole = true)
    {
        StandardLogger.AttachNLogLogger(level, Path.Combine(CommonBodeDefinitions.PathToLog, fileName), udpPort,
            IPAddress.TryParse(udpIp, out var address) ? address : null, includeSourceInfo, logToConsole);
    }

    /// <summary>
    /// Applies changed log settings (level and UDP target) to the logger of this program.
    /// </summary>
    /// <param name="settings">The log settings</param>
    /// <param name="fileName">The log file of this program</param>
    public static void UpdateLoggerSettings(LogSettings settings, string fileName)
    {
        SetupLogger(fileName, settings.LogLevel, settings.LogSaveUdp ? settings.UdpPort : null, settings.UdpAddress,
            true, CommonBodeDefinitions.LogOutputToConsole);
    }

    /// <summary>
    /// Attaches the logger anew with the given level and UDP target.
    /// </summary>
    /// <param name="level">The lowest level that is logged</param>
    /// <param name="fileName">The log file (a name within the log folder, or a path)</param>
    /// <param name="udpPort">The port of the UDP log viewer; null sends nothing</param>
    /// <param name="udpIp">The address of the UDP log viewer</param>
    public static void UpdateAttachedLogger(LogLevel level, string fileName, int? udpPort = null, string? udpIp = null)
    {
        SetupLogger(fileName, level, udpPort, udpIp, true, CommonBodeDefinitions.LogOutputToConsole);
    }
}
