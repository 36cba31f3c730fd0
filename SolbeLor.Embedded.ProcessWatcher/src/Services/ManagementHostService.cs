/*
 * Supervises the management host process and adds a health check on top of the base lifecycle.
 * After the base start, a repeating 30-second timer requests device info from the host over
 * loopback. A null or empty reply stops the active process, and each such restart draws on a
 * budget four times the standard restart count. StopAsync stops the base first and then tears down
 * the timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;
using CommonBodeDefinitions = SolbeLor.BaseCommon.CommonBodeDefinitions;
using DeviceInformation = SolbeLor.Embedded.Helper.DeviceInformation;
using ConfigurationHelper = SolbeLor.Embedded.Helper.Configuration.Helper;
using ProcessWatcherResources = SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;
using Timer = System.Timers.Timer;

namespace SolbeLor.Embedded.ProcessWatcher.Services;

internal class ManagementHostService : ProcessWatcherServiceBase
{
    /// <summary>
    /// Null until StartAsync runs and again after StopAsync; the null-conditional calls in
    /// StopAsync cover a stop that had no start.
    /// </summary>
    private Timer watcher;
    protected override bool RestartDisabled { get; set; }
    protected override bool AutostartDisabled { get; set; }
    protected override string ProcessName {get;} = ProcessWatcherResources.ProcessName_ManagementHost;
    protected override int RestartCount { get; set; } = CommonBodeDefinitions.ProcessRestartCount * 4;

    protected override ProcessStartInfo ProcessInfo {get;} = new ProcessStartInfo
    {
        FileName = ProcessPath,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
        UserName = CommonBodeDefinitions.UsernameManagementHost,
        WorkingDirectory = CommonBodeDefinitions.ManagementHostWorkingDirectory
    };

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        await base.StartAsync(cancellationToken).ConfigureAwait(false);

        // Http transport security gives http; any other setting gives https.
        var protocol = ConfigurationHelper.DefaultSettingsDefinition.TransportSecurity == TransportSecurity.Http ? "http" : "https";
        // Targets the loopback address on the device's management port, so the check reaches the
        // locally started host.
        var watcherUrl = $"{protocol}://127.0.0.1:{DeviceInformation.GetManagementPort()}";

        // AutoReset keeps the timer firing every 30 s until it is stopped; the first check happens
        // 30 s after start.
        watcher = new Timer(TimeSpan.FromSeconds(30))
        {
            AutoReset = true,
        };
        // Elapsed does not await this async handler, so each tick runs its check independently of
        // the timer.
        watcher.Elapsed += async (_, _) =>
        {
            Log.Write(() => $"{nameof(ManagementHostService)} {"watcher"} @ {watcherUrl}", "RemoteDeviceManagement", LogLevel.Debug);
            var deviceInfoResult = await DeviceInfo.GetFromDeviceAsync(watcherUrl, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            // A null result makes the comparison false, so null and zero entries both fall through
            // to the restart; one or more entries count as healthy.
            if (deviceInfoResult?.Count >= 1)
                return;
            Log.Write(() => "ManagementHostService watcher: restart", "RemoteDeviceManagement", LogLevel.Error);
            // The Exited handler starts the host again, within the restart budget.
            await StopActiveProcessAsync().ConfigureAwait(false);
        };
        watcher.Start();
    }

    public override async Task StopAsync(CancellationToken cancellationToke = new CancellationToken())
    {
        // The base stops first; the timer is then stopped, disposed and cleared, so a later
        // StartAsync creates a new one.
        await base.StopAsync(cancellationToke).ConfigureAwait(false);
        watcher?.Stop();
        watcher?.Dispose();
        watcher = null;
    }
    
    /// <summary>
    /// The working directory is joined with the host's process name, matching the WorkingDirectory
    /// set in ProcessInfo.
    /// </summary>
    private static string ProcessPath {get;} = Path.Combine(CommonBodeDefinitions.ManagementHostWorkingDirectory, Bode500ProcessNames.ManagementHost);
}
