using SolbeLor.Embedded.Helper.Common;

namespace SolbeLor.Embedded.Helper;

public static class RebootDevice
{
    /// <summary>
    /// Startet das Gerät neu
    /// </summary>
    public static void Execute()
    {
        // This goes through the shell helper; the call does not return a status, so a failed
        // reboot is not reported here.
        Shell.Ash("reboot");
    }
}
