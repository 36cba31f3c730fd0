/*
 * Tells ProcessWatcherServiceBase how to start and restart the WebInterface executable. It runs
 * from its working directory, without shell or window, with redirected streams, under the
 * WebInterface account. Neither autostart nor restart is disabled, and the restart budget starts
 * at ProcessRestartCount.
 */
using System.Diagnostics;
using SolbeLor.BaseCommon;
using static SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;

namespace SolbeLor.Embedded.ProcessWatcher.Services;
public class WebInterfaceService : ProcessWatcherServiceBase
{
    private static string ProcessPath { get; } = Path.Combine(CommonBodeDefinitions.WebInterfaceWorkingDirectory, Bode500ProcessNames.WebInterface);
    protected override string ProcessName => ProcessName_WebInterface;
    protected override bool RestartDisabled { get; set; }
    protected override bool AutostartDisabled { get; set; }
    protected override int RestartCount { get; set; } = CommonBodeDefinitions.ProcessRestartCount;

    /// <summary>
    /// Setting UserName and redirecting streams both need UseShellExecute false, or starting the
    /// process throws.
    /// </summary>
    protected override ProcessStartInfo ProcessInfo { get; } = new()
        {
            FileName = ProcessPath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            UserName = CommonBodeDefinitions.UsernameWebInterface,
            WorkingDirectory = CommonBodeDefinitions.WebInterfaceWorkingDirectory
        };
}
