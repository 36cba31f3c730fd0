/*
 * Supervises the factory reset handler as a child process that runs under its own user from its
 * own working directory, with all three standard streams redirected. RestartDisabled and
 * AutostartDisabled keep their default of false, and RestartCount gives it the standard restart
 * budget from CommonBodeDefinitions.
 */
using System.Diagnostics;
using System.IO;
using SolbeLor.BaseCommon;
using CommonBodeDefinitions = SolbeLor.BaseCommon.CommonBodeDefinitions;
using ProcessWatcherResources = SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;

namespace SolbeLor.Embedded.ProcessWatcher.Services;

/// <summary>
/// Starts the factory reset handler; it is registered unless the NoFactoryResetHandler flag file
/// exists.
/// </summary>
internal class FactoryResetHandlerService : ProcessWatcherServiceBase
{
    protected override bool RestartDisabled { get; set; }
    protected override bool AutostartDisabled { get; set; }
    protected override string ProcessName {get;} = ProcessWatcherResources.ProcessName_FactoryResetHandler;
    protected override int RestartCount { get; set; } = CommonBodeDefinitions.ProcessRestartCount;

    /// <summary>
    /// The user and the working directory come from shared constants, and the same directory is
    /// used to build ProcessPath.
    /// </summary>
    protected override ProcessStartInfo ProcessInfo {get;} = new ProcessStartInfo
    {
        FileName = ProcessPath,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
        UserName = CommonBodeDefinitions.UsernameFactoryReset,
        WorkingDirectory = CommonBodeDefinitions.FactoryResetHandlerWorkingDirectory
    };

    /// <summary>
    /// The working directory is joined with the process name, so moving the handler only requires
    /// changing the directory constant.
    /// </summary>
    private static string ProcessPath {get;} = Path.Combine(CommonBodeDefinitions.FactoryResetHandlerWorkingDirectory, Bode500ProcessNames.FactoryResetHandler);
}
