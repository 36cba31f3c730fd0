namespace SolbeLor.Tools.Common.Logging
{
    /// <summary>
    /// Ordered from least to most severe, so comparisons like &gt;= Warning select the higher
    /// levels.
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error,
        Critical,

        // Other names of the same levels, as the parts call them.
        Trace = Verbose,
        Extended = Verbose,
        None = Verbose,
        DEBUG = Debug,
        Information = Info,
        InfoLogs = Info,
        Warn = Warning,
        WRN = Warning,
        WarningLogs = Warning,
        NotifyUser = Warning,
        ERR = Error,
        ErrorLogs = Error,
        Exception = Error,
        Fatal = Critical
    }
}
