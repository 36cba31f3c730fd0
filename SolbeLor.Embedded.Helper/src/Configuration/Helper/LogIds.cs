namespace SolbeLor.Embedded.Helper.Configuration.Helper;

/// <summary>
/// Log sources of the embedded programs.
/// </summary>
public static class LogIds
{
    public const string WebInterface = "WebInterface";
}
