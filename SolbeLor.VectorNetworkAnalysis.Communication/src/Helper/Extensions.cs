using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

public static class Extensions
{
    /// <summary>
    /// The level of the own log for a level of the ASP.NET Core logging.
    /// </summary>
    public static LogLevel ToLabLogLevel(Microsoft.Extensions.Logging.LogLevel level) => level switch
    {
        Microsoft.Extensions.Logging.LogLevel.Trace => LogLevel.Verbose,
        Microsoft.Extensions.Logging.LogLevel.Debug => LogLevel.Debug,
        Microsoft.Extensions.Logging.LogLevel.Information => LogLevel.Info,
        Microsoft.Extensions.Logging.LogLevel.Warning => LogLevel.Warning,
        Microsoft.Extensions.Logging.LogLevel.Error => LogLevel.Error,
        _ => LogLevel.Critical
    };
}
