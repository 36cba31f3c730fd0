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
        Critical
    }
}
