using SolbeLor.BaseCommon;
using SolbeLor.Tools.Common.Events;

namespace SolbeLor.Embedded.Helper.Configuration.Helper;

/// <summary>
/// Requests to the system configuration, which runs as root: each raises the event it listens to.
/// </summary>
public static class SystemEventHelper
{
    /// <summary>
    /// The settings file has been written; the system configuration applies the given blocks.
    /// </summary>
    public static void SaveSettings(ConfigurationBlocks blocks)
    {
        new GlobalSystemEvent<ConfigurationBlocks>(CommonBodeDefinitions.WebInterfaceSaveSettingsEventId).Raise(blocks);
    }

    /// <summary>
    /// Sets the system time (and the real time clock).
    /// </summary>
    public static void SaveDateTime(DateTime dateTime)
    {
        new GlobalSystemEvent<DateTime>(CommonBodeDefinitions.WebInterfaceSaveDateTimeEventId).Raise(dateTime);
    }

    /// <summary>
    /// The LED settings have changed; the instrument host writes them to the device.
    /// </summary>
    public static void ChangeLedSettings()
    {
        new GlobalSystemEvent(CommonBodeDefinitions.WebInterfaceChangeLedSettingsEventId).Raise();
    }

    /// <summary>
    /// Empties the given log file.
    /// </summary>
    public static void ClearLogFile(string logFilePath)
    {
        new GlobalSystemEvent<string>(CommonBodeDefinitions.WebInterfaceClearLogFileEventId).Raise(logFilePath);
    }

    /// <summary>
    /// Resets the device to its factory defaults.
    /// </summary>
    public static void ExecuteAResetToFactoryDefault()
    {
        new GlobalSystemEvent(CommonBodeDefinitions.WebInterfaceResetToFactoryDefaultEventId).Raise();
    }
}
