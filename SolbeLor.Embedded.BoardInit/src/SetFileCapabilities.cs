using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Common;

namespace SolbeLor.Embedded.BoardInit;

/// <summary>
/// This class implements the handling to set the needed file capabilities.
/// </summary>
internal static class SetFileCapabilities
{
    /// <summary>
    /// Execute the command to set the file capabilities
    /// </summary>
    internal static void Execute()
    {
        // Port 80 is privileged, so without this capability a non-root process cannot bind it.
        Shell.Ash(CommonBodeDefinitions.AllowPort80ToNonRootProcess);
    }
}
