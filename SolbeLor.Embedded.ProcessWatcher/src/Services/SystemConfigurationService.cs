/*
 * Supplies ProcessWatcherServiceBase with the launch settings for the SystemConfiguration
 * executable. Its path joins its working directory and process name. It is started without a shell
 * or window, with all three standard streams redirected, under its own account.
 */
using System.Diagnostics;
using SolbeLor.BaseCommon;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Logging;
using static SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;

namespace SolbeLor.Embedded.ProcessWatcher.Services;
internal class SystemConfigurationService : ProcessWatcherServiceBase
{
    private static string ProcessPath { get; } = Path.Combine(CommonBodeDefinitions.SystemConfigurationWorkingDirectory, Bode500ProcessNames.SystemConfiguration);
    /// <summary>
    /// Both flags start false, and nothing in this class reads settings to change them, unlike the
    /// ScpiRunner service.
    /// </summary>
    protected override bool RestartDisabled { get; set; }
    protected override bool AutostartDisabled { get; set; }
    protected override string ProcessName { get; } = ProcessName_SystemConfiguration;
    /// <summary>
    /// Starts from the shared ProcessRestartCount, the same default every process watcher here
    /// uses.
    /// </summary>
    protected override int RestartCount { get; set; } = CommonBodeDefinitions.ProcessRestartCount;
    protected override ProcessStartInfo ProcessInfo { get; } = new()
        {
            FileName = ProcessPath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            UserName = CommonBodeDefinitions.UsernameSystemConfiguration,
            WorkingDirectory = CommonBodeDefinitions.SystemConfigurationWorkingDirectory
        };
}
