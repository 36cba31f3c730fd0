/*
 * Decides whether the watcher should run at all, then hosts the services that supervise child
 * processes. Main parses arguments and returns early when the serial number file is missing, when
 * it still holds the initialization serial, or when the disable lock file exists. Otherwise it
 * writes a PID file and, if asked, blocks on a global startup event. Logging is set up only after
 * that point, in either branch, and settings are loaded before the generic host is built. Each
 * hosted service is registered or skipped based on a flag file checked once at startup, and
 * RunConsoleAsync keeps the process alive until the host shuts down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ProcessWatcher.Options;
using SolbeLor.Embedded.ProcessWatcher.Services;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using CommonBodeDefinitions = SolbeLor.BaseCommon.CommonBodeDefinitions;
using LogLevel = SolbeLor.Tools.Common.Logging.LogLevel;

namespace SolbeLor.Embedded.ProcessWatcher;

public static class Program
{
    /// <summary>
    /// Set to the host's service collection inside ConfigureServices, after every conditional
    /// registration below has run.
    /// </summary>
    private static Microsoft.Extensions.DependencyInjection.IServiceCollection serviceCollection;

    public static async Task Main(string[] args)
    {
        // parse parameter
        Parameter? para = null;
        // Parser.Default writes its own help and error text to the console; on failure, each
        // error's tag and StopsProcessing flag are logged as well.
        var result = Parser.Default.ParseArguments<Parameter>(args)
            .WithParsed(p => para = p)
            .WithNotParsed(e =>
            {
                foreach (var error in e)
                    Log.Write(() => $"{error.Tag}: {error.StopsProcessing}", "Generic", LogLevel.Error);
            });
        // para stays null when parsing fails, so either condition ends the run before any file
        // check, PID file or logger setup.
        if (result.Tag == ParserResultType.NotParsed || para == null)
            return;

        // check for production NEW or SERVICE status
        if (!File.Exists(CommonBodeDefinitions.SerialNumberFile) || 
            File.ReadAllText(CommonBodeDefinitions.SerialNumberFile).Contains(CommonBode500Definitions.InitializationSerialNumber))
        {
            // NEW or SERVICE status
            Console.WriteLine("=> PROCESS-WATCHER: EXIT because of " + CommonBode500Definitions.InitializationSerialNumber + " serial number !!");
            // Returning here skips the PID file, logger and host, so no child process is started
            // while the serial file is missing or still holds the initialization value.
            return;
        }
      
        // check if ProcessWatcher is "disabled"
        if (File.Exists(CommonBode500Definitions.NoProcessWatcherFile))
        {
            // ProcessWatcher disabled
            Console.WriteLine("=> PROCESS-WATCHER: NO START BECAUSE OF " + CommonBode500Definitions.NoProcessWatcherFile + " lock file !!");
            // This check comes after the serial check, so the serial message wins when both
            // conditions hold.
            return;
        }
        
        // Create Pid-file
        PidFile.Create(Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().Id);
        // Assembly version, inserted into the startup log messages below through string.Format.
        var version = typeof(Program).Assembly.GetName().Version;

        // Attach to startup event
        if (para.WaitForEvent)
        {
            // Starts unsignaled; only the Raised handler below sets it, which releases the WaitOne
            // call.
            var appRunning = new ManualResetEvent(false);
            var wait = new GlobalSystemEvent(CommonBodeDefinitions.ProcessWatcherStartLockId);
            wait.Raised += (_, _) =>
            {
                appRunning.Set();
            };

            // Wait max 40 sec. for startup event to kick in
            var started = appRunning.WaitOne(para.WaitTime);
            // The logger is set up after the wait, so with the default 40000 ms a missing event
            // delays all logging by 40 s.
            SetupLogger();
            // A timeout only logs an error; startup continues as if the event had arrived.
            if (!started)
            {
                Log.Write(() => LogMessages.ProcessWatcher_NoEvent, "ProcessHandling", LogLevel.Error);
            }
            Log.Write(() => $"Processwatcher PID: {Process.GetCurrentProcess().Id}", "ProcessHandling", LogLevel.Information);
            Log.Write(() => string.Format(LogMessages.ProcessWatcher_StartAfterEvent, version), "ProcessHandling", LogLevel.Information);
        }
        else
        {
            // Without -w the watcher starts at once and records this at Warning level instead of
            // Information.
            SetupLogger();
            Log.Write(() => string.Format(LogMessages.ProcessWatcher_StartWithoutWaiting, version), "ProcessHandling", LogLevel.Warning);
        }

        // Loads settings before the host is built and before any hosted service starts.
        SettingsContainer.Deserialize(false);

        // Start console app
        await Host.CreateDefaultBuilder(args)
            .ConfigureLogging(logging =>
            {
                // Limits the host's Microsoft.Extensions.Logging output to warnings and above.
                logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
            })
            .ConfigureServices((_, services) =>
            {
                services.AddOptions<TimerOptions>()
                    .Configure(o =>
                    {
                        // TimedServiceInterval is taken as seconds; services read the result
                        // through the TimerOptions options.
                        o.Interval = TimeSpan.FromSeconds(CommonBodeDefinitions.TimedServiceInterval);
                    });
                
                // The two demo services start only when their flag file exists, while each service
                // after them starts unless its matching No file exists; the files are read once
                // here, so a change takes effect only after a restart.
                if (File.Exists(CommonBode500Definitions.RunOneTimeDemoConsoleServiceFile))
                    services.AddHostedService<OneTimeConsoleService>();

                if (File.Exists(CommonBode500Definitions.RunDemoConsoleServiceFile))
                    services.AddHostedService<DemoConsoleService>();

                if (!File.Exists(CommonBode500Definitions.NoWatchdogFile))
                    services.AddHostedService<WatchdogService>();

                if (!File.Exists(CommonBode500Definitions.NoSystemConfigurationFile))
                    services.AddHostedService<SystemConfigurationService>();

                if (!File.Exists(CommonBode500Definitions.NoUpdateWatcherFile))
                    services.AddHostedService<UpdateWatcherService>();

                if (!File.Exists(CommonBode500Definitions.NoManagementHostFile))
                    services.AddHostedService<ManagementHostService>();

                if (!File.Exists(CommonBode500Definitions.NoWebInterfaceFile))
                    services.AddHostedService<WebInterfaceService>();

                if (!File.Exists(CommonBode500Definitions.NoScpiRunnerFile))
                    services.AddHostedService<ScpiRunnerService>();

                if (!File.Exists(CommonBode500Definitions.NoLogBackupFile))
                    services.AddHostedService<LogBackupService>();

                if (!File.Exists(CommonBode500Definitions.NoFactoryResetHandlerFile))
                    services.AddHostedService<FactoryResetHandlerService>();

                serviceCollection = services;
            })
            .RunConsoleAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Configures file logging for the watcher's log file and subscribes to the system log-settings
    /// event, so later setting changes are applied to the same file without restarting.
    /// </summary>
    private static void SetupLogger()
    {
        Logging.SetupLogger(CommonBodeDefinitions.ProcessWatcherLogFileName);
            
        // Each call adds a new subscription; Main calls this once per run, in exactly one of its
        // two branches.
        var systemSettingsChangedEvent = new GlobalSystemEvent<LogSettings>(CommonBodeDefinitions.SystemLogSettingsChangedEventId);
        systemSettingsChangedEvent.Raised += (_, settings) =>
            Logging.UpdateLoggerSettings(settings, CommonBodeDefinitions.ProcessWatcherLogFileName);
    }
}
