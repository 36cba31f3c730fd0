/*
 * Reports a process as running if its id can still be looked up. An ArgumentException or
 * InvalidOperationException from the lookup or from reading Id means it is not running.
 */
using System.Diagnostics;

namespace SolbeLor.Embedded.ProcessWatcher.Options;
public static class ProcessExtensions
{
    public static bool IsRunning(this Process process)
    {
        try
        {
            Process.GetProcessById(process.Id).Dispose();
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return false;
        }

        return true;
    }
}
