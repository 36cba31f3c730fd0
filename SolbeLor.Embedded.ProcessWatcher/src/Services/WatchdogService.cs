/*
 * Keeps a watchdog fed from a timer callback. The constructor opens the watchdog once and keeps
 * the returned handle, and each DoWork call triggers it with that handle. StopAsync halts the
 * timer so triggering stops.
 */
using Microsoft.Extensions.Options;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.ProcessWatcher.Options;
using SolbeLor.Tools.Common.Logging;
using LogLevel = SolbeLor.Tools.Common.Logging.LogLevel;
using static SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;

namespace SolbeLor.Embedded.ProcessWatcher.Services;
public class WatchdogService : ProcessTimedServiceBase
{
    private readonly int watchdogHandler;

    protected override string ProcessName => ProcessName_WatchdogHost;

    public WatchdogService(IOptions<TimerOptions> options) : base(options)
    {
        // Opened in the constructor, before any tick can happen, so every DoWork call reuses the
        // same handle.
        watchdogHandler = WatchdogHelper.OpenWatchdog();
        Log.Write(() => "---STARTED: " + ProcessName + " ----", "ProcessHandling", LogLevel.Information);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        Log.Write(() => "---STOP " + ProcessName + " ----", "ProcessHandling", LogLevel.Critical);

        // A due time of -1 (Timeout.Infinite) disables further callbacks. The null check covers a
        // timer that was never created.
        Timer?.Change(-1, 0);

        return Task.CompletedTask;
    }

    protected override void DoWork(object? state)
    {
        WatchdogHelper.TriggerWatchdog(watchdogHandler);
        Log.Write(() => "--- TRIGGER WATCHDOG ----", "ProcessHandling");
    }
}
