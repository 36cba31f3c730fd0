// The parts name the log source constants under several names; all of them are this class.
global using LogCategory = SolbeLor.Tools.Common.Logging.LogTags;
global using LogCategories = SolbeLor.Tools.Common.Logging.LogTags;
global using LogConstants = SolbeLor.Tools.Common.Logging.LogTags;
global using LogSubject = SolbeLor.Tools.Common.Logging.LogTags;
global using LogSources = SolbeLor.Tools.Common.Logging.LogTags;

namespace SolbeLor.Tools.Common.Logging;

/// <summary>
/// Log sources (the category of a log entry) shared by the parts.
/// </summary>
public static class LogTags
{
    public const string Generic = "Generic";
    public const string Engine = "Engine";
    public const string Hardware = "Hardware";
    public const string DataCollector = "Data-Collector";
    public const string MeasurementSuite = "MeasurementSuite";
    public const string Configuration = "Configuration";
    public const string WebInterface = "WebInterface";
    public const string BoardInit = "BoardInit";
}

/// <summary>
/// Log sources of the measurement layer's calibrations.
/// </summary>
public static class LogTopics
{
    public const string Calibration = "Calibration";
}

/// <summary>
/// Log sources of the device handling (lock, release, remote devices).
/// </summary>
public static class LogGroupDefinitions
{
    public const string HardwareGroup = LogTags.Hardware;
    public const string RemoteDeviceManagementGroup = "RemoteDeviceManagement";
}
