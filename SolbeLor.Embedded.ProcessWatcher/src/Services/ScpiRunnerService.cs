/*
 * Describes how ProcessWatcherServiceBase launches and supervises the ScpiRunner executable: its
 * path, start info, restart budget and flags. In the other watchers shown, autostart is a fixed
 * false. Here it comes from the stored ScpiRunnerSettings.
 */
using System.Diagnostics;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Tools.Common.Logging;
using static SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;

namespace SolbeLor.Embedded.ProcessWatcher.Services;
public class ScpiRunnerService : ProcessWatcherServiceBase
{
    private static string ProcessPath { get; } = Path.Combine(CommonBodeDefinitions.ScpiRunnerWorkingDirectory, Bode500ProcessNames.ScpiRunner);
    protected override string ProcessName => ProcessName_ScpiRunner;
    protected override bool RestartDisabled { get; set; }
    /// <summary>
    /// Reads the settings through SettingsContainer.Deserialize on each call. Only
    /// ScpiAutoStart.Disable turns autostart off; any other value leaves it enabled.
    /// </summary>
    private static bool AutostartIsDisabled()
    {
        var settings = SettingsContainer.Deserialize(false);
        return settings.ScpiRunnerSettings.AutoStart == ScpiAutoStart.Disable;
    }
    protected override int RestartCount { get; set; } = CommonBodeDefinitions.ProcessRestartCount;
    /// <summary>
    /// Evaluated once, when the service instance is constructed, so a settings change saved later
    /// is not picked up by this initializer.
    /// </summary>
    protected override bool AutostartDisabled { get; set; } = AutostartIsDisabled();

    /// <summary>
    /// UseShellExecute must be false for the stream redirection and for UserName to be accepted
    /// when the process starts. The process runs under the ScpiRunner account, inside its own
    /// working directory.
    /// </summary>
    protected override ProcessStartInfo ProcessInfo { get; } = new()
        {
            FileName = ProcessPath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            UserName = CommonBodeDefinitions.UsernameScpiRunner,
            WorkingDirectory = CommonBodeDefinitions.ScpiRunnerWorkingDirectory
        };
}
