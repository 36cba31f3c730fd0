/*
 * Runs the demo console once, passing the one-time demo name and 4 as arguments, and is registered
 * only when the RunOneTimeDemoConsoleService flag file exists. RestartDisabled is true, so the
 * base is told not to start it again after it exits. Unlike the other demo service, it sets no
 * user and no working directory.
 */
using System.Diagnostics;
using CommonBodeDefinitions = SolbeLor.BaseCommon.CommonBodeDefinitions;
using ProcessWatcherResources = SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;

namespace SolbeLor.Embedded.ProcessWatcher.Services;

internal class OneTimeConsoleService : ProcessWatcherServiceBase
{
    protected override bool AutostartDisabled { get; set; }
    protected override string ProcessName { get; } = ProcessWatcherResources.ProcessName_OneTimeDemo;
    protected override bool RestartDisabled { get; set; } = true;
    protected override int RestartCount { get; set; } = CommonBodeDefinitions.ProcessRestartCount;

    protected override ProcessStartInfo ProcessInfo { get; } = new ProcessStartInfo
    {
        FileName = ProcessPath,
        ArgumentList = { ProcessWatcherResources.ProcessName_OneTimeDemo, "4" },
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true
    };

    private static string ProcessPath { get; } = CommonBodeDefinitions.DemoConsoleExecutable;
}
