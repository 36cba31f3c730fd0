/*
 * Propagates per-logger log settings to other processes and truncates log files. Write checks each
 * incoming entry against the copy kept in ActualProcessLogSettings through LogConfigHasChanged.
 * For each changed entry it logs a message, raises a global event named after the logger key and
 * stores the new value.
 */
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using System.Diagnostics.CodeAnalysis;
using SolbeLor.Embedded.ResourceLibrary;
using LogLevel = SolbeLor.Tools.Common.Logging.LogLevel;

namespace SolbeLor.Embedded.SystemConfiguration.Settings;

internal static class LoggerSettings
{
    /// <summary>
    /// Holds the last settings published per logger key, and only Write adds to it.
    /// </summary>
    private static readonly LogSettingsDictionary ActualProcessLogSettings = new();

    internal static void Write(LogSettingsDictionary configDictionary)
    {
        foreach (var config in configDictionary)
        {
            if (!LogConfigHasChanged(config)) continue;

            Log.Write(() => string.Format(LogMessages.LogInfo_LogConfigurationHasChanged, config.Key), "Configuration", LogLevel.Info);
            // The event ID is built from the key, so each logger key has its own event.
            var logSettingsChangedEvent = new GlobalSystemEvent<LogSettings>(string.Format(CommonBodeDefinitions.LogSettingsChangedEventIdTemplate, config.Key));
            logSettingsChangedEvent.Raise(config.Value);
            // Storing the value after raising makes a repeated Write with the same settings a
            // no-op for this key.
            ActualProcessLogSettings[config.Key] = config.Value;   
        }
    }

    [SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored", Justification = "<Ausstehend>")]
    internal static bool Clear(string logFileName)
    {
        Log.Write(() => string.Format(LogMessages.LogInfo_ClearLogFile, logFileName), "Configuration", LogLevel.Info);
        // A missing file yields false and is not created.
        if (!File.Exists(logFileName)) return false;
        try
        {
            // Truncates the file to zero length instead of deleting it. Any failure is printed to
            // the console and reported as false.
            File.WriteAllText(logFileName, string.Empty);
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            return false;
        }
    }

    private static bool LogConfigHasChanged(KeyValuePair<string, LogSettings> config)
    {
        // Keys that are not yet tracked count as unchanged.
        if (!ActualProcessLogSettings.ContainsKey(config.Key)) return false;
        // Once the whole objects compare unequal, only the six fields below decide. If the
        // difference lies in some other field, all six checks pass and the method returns false.
        if (config.Value.Equals(ActualProcessLogSettings[config.Key])) return false;

        if (!config.Value.LogFilename.Equals(ActualProcessLogSettings[config.Key].LogFilename))
            return true;

        if (!config.Value.LogLevel.Equals(ActualProcessLogSettings[config.Key].LogLevel))
            return true;

        if (!config.Value.LogSaveUdp.Equals(ActualProcessLogSettings[config.Key].LogSaveUdp))
            return true;

        if (!config.Value.LoggerName.Equals(ActualProcessLogSettings[config.Key].LoggerName))
            return true;

        if (!config.Value.UdpAddress.Equals(ActualProcessLogSettings[config.Key].UdpAddress))
            return true;

        return !config.Value.UdpPort.Equals(ActualProcessLogSettings[config.Key].UdpPort);
    }
}
