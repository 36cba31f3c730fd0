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
        // ToString gives each value's first name; a name added here can take its place: check every value.
        Trace = Verbose,
        Extended = Verbose,
        None = Verbose,
        Information = Info,
        InfoLogs = Info,
        WarningLogs = Warning,
        NotifyUser = Warning,
        ERR = Error,
        ErrorLogs = Error,
        Fatal = Critical
    }
}
