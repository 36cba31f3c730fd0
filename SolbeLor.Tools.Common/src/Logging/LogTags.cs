// The parts name the log sources under several names; these are LogTags.
global using LogCategories = SolbeLor.Tools.Common.Logging.LogTags;
global using LogConstants = SolbeLor.Tools.Common.Logging.LogTags;
global using LogSubject = SolbeLor.Tools.Common.Logging.LogTags;
global using LogSources = SolbeLor.Tools.Common.Logging.LogTags;

namespace SolbeLor.Tools.Common.Logging
{
    /// <summary>
    /// Log sources (the source argument of <see cref="Log.Write"/>) shared by the parts.
    /// </summary>
    public static class LogTags
    {
        public const string Generic = "Generic";
        public const string Configuration = "Configuration";
        public const string Hardware = "Hardware";
        public const string Engine = "Engine";
        public const string WebInterface = "WebInterface";
        public const string BoardInit = "BoardInit";
        public const string DataCollector = "Data-Collector";
        public const string MeasurementSuite = "MeasurementSuite";
    }

    /// <summary>
    /// Log sources of the device parts.
    /// </summary>
    public static class LogCategory
    {
        public const string Generic = LogTags.Generic;
        public const string Hardware = LogTags.Hardware;
        public const string Engine = LogTags.Engine;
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
}
