using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.ProcessWatcher.Options;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.ProcessWatcher.Services;

/// <inheritdoc />
public abstract class ProcessWatcherServiceBase : IHostedService, IDisposable
{
  protected abstract string ProcessName { get; }
  protected abstract ProcessStartInfo ProcessInfo { get; }
  protected abstract bool RestartDisabled { get; set; }
  protected abstract int RestartCount { get; set; }
  protected abstract bool AutostartDisabled { get; set; }

  private Process? ActiveProcess { get; set; }
  private GlobalSystemEvent<string>? ProcessRestartServiceEvent { get; set; }
  private bool ManualStopOrRestart { get; set; }
  private GlobalSystemEvent<string>? ProcessStopServiceEvent { get; set; }
  private GlobalSystemEvent<string>? ProcessStartServiceEvent { get; set; }
  private bool RestartAfterExit { get; set; }

  /// <summary>
  /// The name the manual start, stop and restart events and the pid file use: the file name of the
  /// executable, which is the name the system gives the child process.
  /// </summary>
  private string ExecutableName => Path.GetFileName(ProcessInfo.FileName);

  protected ProcessWatcherServiceBase()
  {
  }

  ~ProcessWatcherServiceBase()
  {
    Dispose(false);
  }

  /// <inheritdoc />
  public virtual Task StartAsync(CancellationToken cancellationToken)
  {
    Log.Write(() => string.Format(LogMessages.LogProcess_Start, ProcessName, ProcessInfo.UserName,
      ProcessInfo.WorkingDirectory), "ProcessHandling", LogLevel.Debug);

    if (!File.Exists(ProcessInfo.FileName))
    {
      Log.Write(() => string.Format(LogMessages.LogProcess_FileMissing, ProcessInfo.FileName),
        "ProcessHandling", LogLevel.Error);
      return Task.CompletedTask;
    }

    // Start failures are logged and not rethrown, so host startup goes on without the helper.
    try
    {
      StartProcess();
    }
    catch (Exception e)
    {
      Log.Write(() => string.Format(LogMessages.LogProcess_ErrorStart, ProcessName), "ProcessHandling", LogLevel.Error);
      Log.Write(() => e.Message ?? "", "ProcessHandling", LogLevel.Error);
    }

    return Task.CompletedTask;
  }

  /// <inheritdoc />
  public virtual Task StopAsync(CancellationToken cancellationToke = default)
  {
    // The watcher stops (or the child is stopped by hand): the child is not started again once it
    // has exited.
    RestartDisabled = true;
    return StopActiveProcessAsync();
  }

  /// <summary>
  /// Stops the child; its Exited handler starts it again unless restarts are disabled.
  /// </summary>
  protected async Task StopActiveProcessAsync()
  {
    Log.Write(() => string.Format(LogMessages.LogProcess_Stop, ProcessName), "ProcessHandling", LogLevel.Debug);

    // The Exited handler may put a restarted process in ActiveProcess meanwhile; only this one is
    // stopped.
    var process = ActiveProcess;

    // Returns when no process exists, it was never started (autostart disabled) or it has already
    // exited, so signals go only to a live process.
    if (process == null || !process.IsRunning() || process.HasExited)
    {
      return;
    }

    // ProcessName throws once the process has exited, so the name is captured here for the log
    // lines that run after it stops.
    var activeProcessName = process.ProcessName;

    Log.Write(() => string.Format(LogMessages.LogProcess_Sending, "SIGTERM", activeProcessName),
      "ProcessHandling", LogLevel.Debug);

    // SIGTERM comes first so the helper can shut down on its own. SIGKILL follows only if it is
    // still alive after HardwareTimeout.
    Mono.Unix.Native.Syscall.kill(process.Id, Mono.Unix.Native.Signum.SIGTERM);

    var cts = new CancellationTokenSource(CommonDefinitions.HardwareTimeout);
    try
    {
      Log.Write(() => "WaitForExit: \"" + activeProcessName + "\" ...", "ProcessHandling", LogLevel.Debug);
      try
      {
        if (process != null)
        {
          await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
      }
      catch (TaskCanceledException)
      {
        Log.Write(() => "WaitForExit: TaskCanceledException", "ProcessHandling", LogLevel.Warning);
      }

      Log.Write(() => $"WaitForExit: {nameof(process.HasExited)} = {process.HasExited}",
        "ProcessHandling", LogLevel.Debug);

      if (process is { HasExited: false })
      {
        Log.Write(() => string.Format(LogMessages.LogProcess_Sending, "SIGKILL", activeProcessName),
          "ProcessHandling", LogLevel.Debug);
        // Kill(true) ends the whole process tree, not just the main process.
        process.Kill(true);
      }
    }
    finally
    {
      cts?.Dispose();
    }
  }

  /// <inheritdoc />
  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing)
  {
    Log.Write(() => string.Format(LogMessages.LogProcess_Dispose, ProcessName), "ProcessHandling", LogLevel.Debug);

    // Other managed objects may already be finalized on the finalizer path, so only the log line
    // runs there.
    if (!disposing)
    {
      return;
    }

    if (ProcessRestartServiceEvent != null)
    {
      ProcessRestartServiceEvent.Raised -= ProcessManuallyRestartServiceEventOnRaised;
    }

    if (ProcessStopServiceEvent != null)
    {
      ProcessStopServiceEvent.Raised -= ProcessManuallyStopServiceEventOnRaised;
    }

    if (ProcessStartServiceEvent != null)
    {
      ProcessStartServiceEvent.Raised -= ProcessManuallyStartServiceEventOnRaised;
    }

    ActiveProcess?.Dispose();
    ActiveProcess = null;
    ProcessRestartServiceEvent = null;
  }

  private void StartProcess(bool manualStart = false)
  {
    ActiveProcess = new Process { StartInfo = ProcessInfo };

    // The control events are subscribed once, not again on every restart.
    if (ProcessStartServiceEvent == null)
    {
      ProcessRestartServiceEvent =
        new GlobalSystemEvent<string>(CommonBodeDefinitions.ProcessWatcherRestartServiceEventId);
      ProcessRestartServiceEvent.Raised += ProcessManuallyRestartServiceEventOnRaised;

      ProcessStopServiceEvent =
        new GlobalSystemEvent<string>(CommonBodeDefinitions.ProcessWatcherStopServiceEventId);
      ProcessStopServiceEvent.Raised += ProcessManuallyStopServiceEventOnRaised;

      ProcessStartServiceEvent =
        new GlobalSystemEvent<string>(CommonBodeDefinitions.ProcessWatcherStartServiceEventId);
      ProcessStartServiceEvent.Raised += ProcessManuallyStartServiceEventOnRaised;
    }

    ActiveProcess.OutputDataReceived += (_, ev) =>
    {
      if (string.IsNullOrWhiteSpace(ev.Data))
      {
        return;
      }

      Log.Write(() =>
        string.Format(LogMessages.ProcessStarter_OutputData, ActiveProcess?.ProcessName, ActiveProcess?.Id, ev.Data),
        "ProcessHandling", LogLevel.Trace);
    };
    ActiveProcess.ErrorDataReceived += (_, err) =>
    {
      if (string.IsNullOrWhiteSpace(err.Data))
      {
        return;
      }

      // This loader warning is filtered out so it does not flood the log on every launch.
      if (err.Data != null &&
          !err.Data.Contains("/lib64/libstdc++.so.6: no version information available"))
      {
        Log.Write(() =>
          string.Format(LogMessages.ProcessStarter_ErrorData, ActiveProcess?.ProcessName, ActiveProcess?.Id,
            err.Data), "ProcessHandling", LogLevel.Debug);
      }
    };
    // ManualStopOrRestart only changes how the exit is logged. Whether a restart happens depends
    // on RestartDisabled, RestartAfterExit (a manual restart) and RestartCount.
    ActiveProcess.Exited += (_, _) =>
    {
      if (ManualStopOrRestart)
      {
        Log.Write(() => string.Format(LogMessages.LogProcess_ManualExit, ProcessName, ActiveProcess?.Id),
          "ProcessHandling", LogLevel.Info);
      }
      else
      {
        Log.Write(() =>
          string.Format(LogMessages.LogProcess_Exit,
            ProcessName, ActiveProcess?.Id, RestartDisabled, RestartCount), "ProcessHandling", LogLevel.Error);
      }

      PidFile.Delete(ExecutableName);

      if (!RestartDisabled || RestartAfterExit)
      {
        RestartAfterExit = false;
        RestartActiveProcess();
      }
    };

    // Exited fires only when this is true. It is set before Start so an early exit still triggers
    // cleanup and restart.
    ActiveProcess.EnableRaisingEvents = true;

    // Even without autostart, the process object and signal handlers are set up, so a later start
    // signal can launch it.
    if (!AutostartDisabled || manualStart)
    {
      StartActiveProcess();
    }
    else
    {
      Log.Write(() => string.Format(LogMessages.LogProcess_StartDisabled, ProcessName), "Generic", LogLevel.Info);
    }
  }

  private void StartActiveProcess()
  {
    // A child that exits at once is restarted by its Exited handler, which puts a new process in
    // ActiveProcess meanwhile; this one is started and logged.
    var process = ActiveProcess;
    process.Start();
    // This needs stdout and stderr redirection in ProcessInfo, and it must come after Start.
    process.BeginOutputReadLine();
    process.BeginErrorReadLine();

    PidFile.Create(ExecutableName, process.Id);

    Log.Write(() => string.Format(LogMessages.LogProcess_Started,
      ProcessName,
      process.Id,
      ProcessInfo.UserName,
      ProcessInfo.WorkingDirectory), "ProcessHandling", LogLevel.Info);
  }

  private void RestartActiveProcess()
  {
    // RestartCount is the remaining restart budget. For example, 3 allows three automatic
    // restarts, and at 0 crashes are no longer restarted.
    if (RestartCount <= 0)
    {
      return;
    }

    Log.Write(() => string.Format(LogMessages.LogProcess_ReStart, ProcessName, RestartCount, CommonBodeDefinitions.ProcessRestartCount),
      "ProcessHandling", LogLevel.Info);

    RestartCount--;

    StartProcess();
  }

  private void ProcessManuallyStartServiceEventOnRaised(object? sender, string processName)
  {
    Log.Write(() => "ProcessManuallyStartServiceEventOnRaised @ " + ProcessName, string.Empty, LogLevel.Debug);

    if (ActiveProcess.IsRunning() || !processName.Equals(ExecutableName))
    {
      return;
    }

    Log.Write(() => "ProcessManuallyStartServiceEventOnRaised -> " + ProcessName, string.Empty, LogLevel.Info);

    // A process object that ran once cannot read the output of a second run: a new one is made.
    StartProcess(true);
  }

  private void ProcessManuallyRestartServiceEventOnRaised(object? o, string processName)
  {
    if (!processName.Equals(ExecutableName))
    {
      return;
    }

    ManualStopOrRestart = true;
    // This raises the budget before RestartActiveProcess lowers it, so a manual restart leaves it
    // unchanged. It also works when the budget is 0: 0 goes to 1, then back to 0.
    RestartCount++;

    if (!ActiveProcess.IsRunning())
    {
      RestartActiveProcess();
      return;
    }

    // A running child is stopped first; its Exited handler starts it again.
    RestartAfterExit = true;
    _ = StopActiveProcessAsync();
  }

  private void ProcessManuallyStopServiceEventOnRaised(object? o, string processName)
  {
    Log.Write(() => "ProcessManuallyStopServiceEventOnRaised @ " + ProcessName, string.Empty, LogLevel.Debug);

    if (!ActiveProcess.IsRunning() ||
        !processName.Equals(ExecutableName))
    {
      return;
    }

    Log.Write(() => "ProcessManuallyStopServiceEventOnRaised -> " + ProcessName, string.Empty, LogLevel.Info);

    ManualStopOrRestart = true;
    // This stops the Exited handler from restarting the process after this requested stop.
    RestartDisabled = true;
    // This is not awaited, so the handler returns while the shutdown continues.
    StopAsync();
  }
}
