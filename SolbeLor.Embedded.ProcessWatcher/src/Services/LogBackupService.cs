/*
 * Supervises the log backup process as a child running under its own user from its working
 * directory, with all three standard streams redirected. It is registered unless the NoLogBackup
 * flag file exists, and autostart and restart stay enabled with the standard restart count.
 */
using System.Diagnostics;
using System.IO;
using SolbeLor.BaseCommon;
using CommonBodeDefinitions = SolbeLor.BaseCommon.CommonBodeDefinitions;
using ProcessWatcherResources = SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;

namespace SolbeLor.Embedded.ProcessWatcher.Services;

internal class LogBackupService : ProcessWatcherServiceBase
{
    protected override bool RestartDisabled { get; set; }
    protected override bool AutostartDisabled { get; set; }
    protected override string ProcessName {get;} = ProcessWatcherResources.ProcessName_LogBackup;
    protected override int RestartCount { get; set; } = CommonBodeDefinitions.ProcessRestartCount;
    protected override ProcessStartInfo ProcessInfo {get;} = new ProcessStartInfo
    {
        FileName = ProcessPath,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
        UserName = CommonBodeDefinitions.UsernameLogBackup,
        WorkingDirectory = CommonBodeDefinitions.LogBackupWorkingDirectory
    };

    /// <summary>
    /// The working directory is joined with the process name; being static, the value is ready
    /// before ProcessInfo reads it.
    /// </summary>
    private static string ProcessPath {get;} = Path.Combine(CommonBodeDefinitions.LogBackupWorkingDirectory, Bode500ProcessNames.LogBackup);
}
