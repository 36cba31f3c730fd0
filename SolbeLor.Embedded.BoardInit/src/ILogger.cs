namespace SolbeLor.Tools.Common.Logging;

/// <summary>
/// The log category of the FPGA checks of this program. It lives here, not in the library: a public
/// ILogger there would clash with the logging abstractions' ILogger in files that use both namespaces.
/// </summary>
internal interface ILogger
{
    /// <summary>
    /// the category of log lines that name none (the default of Log.Write)
    /// </summary>
    const string DEFAULT_CATEGORY = "Generic";
}
