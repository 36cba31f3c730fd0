/*
 * Runs the demo console as a supervised child process under the config user, with standard input,
 * output and error redirected. It is registered only when the RunDemoConsoleService flag file
 * exists. The base class launches and restarts it from these overrides, passing the demo name
 * followed by -n CONFIG-DEMO -r 2 as arguments.
 */
using System.Diagnostics;
using SolbeLor.BaseCommon;
using CommonBodeDefinitions = SolbeLor.BaseCommon.CommonBodeDefinitions;
using ProcessWatcherResources = SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;

namespace SolbeLor.Embedded.ProcessWatcher.Services;

internal class DemoConsoleService : ProcessWatcherServiceBase
{
    protected override bool RestartDisabled { get; set; }
    protected override bool AutostartDisabled { get; set; }
    /// <summary>
    /// The -AS-WEB suffix makes this name differ from the ProcessName_DemoConsole argument passed
    /// to the executable.
    /// </summary>
    protected override string ProcessName {get;} = ProcessWatcherResources.ProcessName_DemoConsole + "-AS-WEB";
    protected override int RestartCount { get; set; } = CommonBodeDefinitions.ProcessRestartCount;

    protected override ProcessStartInfo ProcessInfo {get;} = new ProcessStartInfo
    {
        FileName = ProcessPath,
        ArgumentList = { ProcessWatcherResources.ProcessName_DemoConsole, "-n", "CONFIG-DEMO", "-r", "2" },
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
        UserName = "config",
        WorkingDirectory = "/usr/devtools/SolbeLor.Embedded.DemoConsole/"
    };

    /// <summary>
    /// Static, so it is initialized before the instance initializer of ProcessInfo reads it for
    /// FileName.
    /// </summary>
    private static string ProcessPath {get;} = CommonBodeDefinitions.DemoConsoleExecutable;
}
