using System.Xml.Serialization;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Tools.Common.Logging
{
    /// <summary>
    /// Represents the log settings data. Contains log level, UDP log enabled status, UDP log port, 
    /// and UDP log IP address.
    /// </summary>
    public class LogSettingsData
    {
        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer.
        /// </summary>
        public LogSettingsData() { }
        public LogSettingsData(LogLevel level, bool enabled, int port, string ip)
        {
            LogLevel = level;
            UdpLogEnabled = enabled;
            UdpLogPort = port;
            UdpLogIp = ip;
        }
        public LogLevel LogLevel { get; set; }
        public bool UdpLogEnabled { get; set; }
        /// <summary>
        /// Nullable, so a port can be missing, even though the other constructor always sets one.
        /// </summary>
        public int? UdpLogPort { get; set; }
        public string UdpLogIp { get; set; }
    }
}
