/*
 * Extends NLog's LogEventInfo with call-site fields that the caller sets directly. StandardLogger
 * fills them for each event, and the callsiteslim renderer reads them back when formatting.
 */
using System;

using NLog;

namespace SolbeLor.Tools.Common.Logging.NLogHelper
{
    /// <summary>
    /// The LogEventInfo derived from Version 5.0.
    /// </summary>
    public class LogEventInfoSlim : LogEventInfo
    {
        public string? ClassName { get; set; }

        public string? MethodName { get; set; }

        public string? FilePath { get; set; }

        public int LineNumber { get; set; }

        public LogEventInfoSlim(NLog.LogLevel level, string? loggerName, string? message) : base(level, loggerName, message)
        {
        }
    }
}
