/*
 * A timed service that only writes log lines. It forces a ten-second interval, logs on start and
 * stop, and logs the interval each time DoWork runs.
 */
using System.Diagnostics;
using SolbeLor.Embedded.ProcessWatcher.Options;
using SolbeLor.Tools.Common.Logging;
using Microsoft.Extensions.Options;
using LogLevel = SolbeLor.Tools.Common.Logging.LogLevel;
using static SolbeLor.Embedded.ResourceLibrary.ProcessWatcher;

namespace SolbeLor.Embedded.ProcessWatcher.Services;
public class TestService : ProcessTimedServiceBase
{
    protected override string ProcessName => ProcessName_TestService;

    public TestService(IOptions<TimerOptions> options) : base(options)
    {
        // Writes into the options object itself, because TimerOptions is a class, replacing
        // whatever interval was configured.
        Options.Value.Interval = TimeSpan.FromSeconds(10);
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        Log.Write(() => $"STARTED: {ProcessName} ({Process.GetCurrentProcess().Id})", "ProcessHandling", LogLevel.Information);
        // Runs DoWork once directly with null state. This override does not call the base
        // StartAsync.
        DoWork(null);
        return Task.CompletedTask;
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        Log.Write(() => $"STOPPED: {ProcessName} ({Process.GetCurrentProcess().Id})", "ProcessHandling", LogLevel.Information);
        return Task.CompletedTask;
    }

    protected override void DoWork(object? state)
    {
        // With the interval forced in the constructor, the entry ends in "all 10s".
        Log.Write(() => $"DO-WORK: {ProcessName} ({Process.GetCurrentProcess().Id})| all {Options.Value.Interval.TotalSeconds}s", "ProcessHandling", LogLevel.Information);
    }
}
