/*
 * Supplies ProcessWatcherServiceBase with how to start the UpdateWatcher executable: its path, no
 * shell or window, and redirected standard streams. The restart budget comes from
 * ProcessRestartCount, and autostart and restart are both left enabled.
 */
using System.Diagnostics;
using SolbeLor.BaseCommon;
using static SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;

namespace SolbeLor.Embedded.ProcessWatcher.Services;
internal class UpdateWatcherService : ProcessWatcherServiceBase
{
    private static string ProcessPath { get; } = Path.Combine(CommonBodeDefinitions.UpdateWatcherWorkingDirectory, Bode500ProcessNames.UpdateWatcher);
    protected override bool RestartDisabled { get; set; }
    protected override bool AutostartDisabled { get; set; }
    protected override string ProcessName { get;} = ProcessName_UpdateWatcher;
    protected override int RestartCount { get; set; } = CommonBodeDefinitions.ProcessRestartCount;
    /// <summary>
    /// Runs under the UsernameConfigSync account rather than one named after UpdateWatcher.
    /// UseShellExecute false is required for that UserName and for the redirection.
    /// </summary>
    protected override ProcessStartInfo ProcessInfo { get; } = new()
        {
            FileName = ProcessPath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            UserName = CommonBodeDefinitions.UsernameConfigSync,
            WorkingDirectory = CommonBodeDefinitions.UpdateWatcherWorkingDirectory
        };
}
