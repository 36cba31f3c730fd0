/*
 * Runs a long-lived process that connects global system events to the update service reached
 * through RaucDBus. It sets up logging, which the log-settings event can later change, and can
 * hold for a debugger. It then connects and starts watching completion and property signals, and
 * subscribes two handlers. One starts a bundle installation when none is in progress. The other
 * reads slot status for two slots and publishes it as a RaucSlotstate response event. A polling
 * loop keeps the process and its handlers alive until SIGTERM cancels it.
 */
using static SolbeLor.BaseCommon.CommonBodeDefinitions;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Rauc;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using static SolbeLor.BaseCommon.CommonBode500Definitions;

namespace SolbeLor.Embedded.UpdateWatcher
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Setup logging
            Logging.SetupLogger(UpdateWatcherLogFileName);
            // Subscribing lets logger settings change at runtime without restarting the process.
            GlobalSystemEvent<LogSettings> logSettingsChangedEvent = new GlobalSystemEvent<LogSettings>(SystemLogSettingsChangedEventId);
            logSettingsChangedEvent.Raised += (_, settings) =>
            {
                Logging.UpdateLoggerSettings(settings, UpdateWatcherLogFileName);
            };

            // Say hello
            Log.Write(() => LogMessages.UpdateWatcher_Started);

            /*
             * Breakpoint to load and debug code remotely with VS Code
             * 1. Deploy and run the application with 'debug' argument
             * 2. Start the remote debugging in VS Code
             * 3. Check if application writes message "Wating for debugger"
             * or 'Started' if started with another way
             * 4. Finish the remote debug in VS Code
             * 5. Check if appliaction writes message 'Connected'
             */
            if (args.Length > 0 && args[0] == "debug")
            {
                Console.WriteLine(LogMessages.UpdateWatcher_Started);
                Console.WriteLine(LogMessages.UpdateWatcher_Wating);
                // Spins without sleeping or timing out, so the process stays here until a debugger
                // attaches; this only happens when the first argument is exactly "debug".
                do
                {
                }
                while (!Debugger.IsAttached);
                Console.WriteLine(LogMessages.UpdateWatcher_Connected);
            }

            // Connect to RAUC service
            await RaucDBus.ConnectAsync().ConfigureAwait(false);
            // Both watchers are set up before the event handlers below are subscribed, so signals
            // from an installation started by those handlers can be observed.
            await RaucDBus.WatchCompletedAsync().ConfigureAwait(false);
            await RaucDBus.WatchPropertiesAsync().ConfigureAwait(false);

            // Subscribe to events
            GlobalSystemEvent<string> uwInstallationStartEvent = new GlobalSystemEvent<string>(UpdateWatcherInstallationStartEventId);
            // The received file name goes unchanged to InstallBundleAsync; a request that arrives
            // while an update is running is logged and dropped, not queued.
            uwInstallationStartEvent.Raised += async (_, fileName) =>
            {
                if(RaucDBus.NoInstallationInProgress)
                {
                    await RaucDBus.InstallBundleAsync(fileName).ConfigureAwait(false);
                }
                else
                {
                    Log.Write(() => LogMessages.UpdateWatcher_AnotherUpdateInProgress);
                }
            };

            // Works as request and response: this event carries no payload, and the answer is
            // raised on a separate event with its own id.
            GlobalSystemEvent getSlotStatesEvent = new GlobalSystemEvent(UpdateWatcherGetSlotStatesEvent);
            getSlotStatesEvent.Raised += async (_, _) =>
            {
                var result = await RaucDBus.GetSlotStatusAsync().ConfigureAwait(false);
                // A slot that never appears in the result keeps string.Empty here, while a slot
                // that appears without a key gets RaucNotFound. For example, a result with only
                // the first slot gives empty strings for every alternative-slot field.
                object appFsBundleVerion = string.Empty;
                object appFsAltBundleVerion = string.Empty;
                object appFsInstallationtimestamp = string.Empty;
                object appFsAltInstallationtimestamp = string.Empty;
                object appFsSlotstate = string.Empty;
                object appFsAltSlotstate = string.Empty;

                // Each entry pairs a slot name with its property dictionary; names other than the
                // two app slots are ignored. If a slot name repeats, the last matching entry's
                // values are kept.
                foreach (var line in result)
                {
                    if (line.Item1 == RaucAppFs0)
                    {
                        // A failed TryGetValue still overwrites the out variable, so RaucNotFound
                        // is assigned here instead of relying on the string.Empty initializer.
                        if (!line.Item2.TryGetValue(RaucBundleVersion, out appFsBundleVerion))
                        {
                            appFsBundleVerion = RaucNotFound;
                        }
                        if (!line.Item2.TryGetValue(RaucInstallationTimestamp, out appFsInstallationtimestamp))
                        {
                            appFsInstallationtimestamp = RaucNotFound;
                        }
                        // Fully qualified because RaucSlotstate also names the response type built
                        // below.
                        if (!line.Item2.TryGetValue(SolbeLor.BaseCommon.CommonBode500Definitions.RaucSlotstate, out appFsSlotstate))
                        {
                            appFsSlotstate = RaucNotFound;
                        }
                    }
                    if (line.Item1 == RaucAppFs1)
                    {
                        if (!line.Item2.TryGetValue(RaucBundleVersion, out appFsAltBundleVerion))
                        {
                            appFsAltBundleVerion = RaucNotFound;
                        }
                        if (!line.Item2.TryGetValue(RaucInstallationTimestamp, out appFsAltInstallationtimestamp))
                        {
                            appFsAltInstallationtimestamp = RaucNotFound;
                        }
                        if (!line.Item2.TryGetValue(SolbeLor.BaseCommon.CommonBode500Definitions.RaucSlotstate, out appFsAltSlotstate))
                        {
                            appFsAltSlotstate = RaucNotFound;
                        }
                    }
                }
                // Argument order is bundle versions, then installation timestamps, then slot
                // states, each with the first slot before the alternative one.
                var response = new RaucSlotstate(
                    appFsBundleVerion.ToString(),
                    appFsAltBundleVerion.ToString(),
                    appFsInstallationtimestamp.ToString(),
                    appFsAltInstallationtimestamp.ToString(),
                    appFsSlotstate.ToString(),
                    appFsAltSlotstate.ToString());

                // The response is raised on its own event id, so the requester must listen there
                // to get the slot states.
                var getSlotStatesResonseEvent = new GlobalSystemEvent<RaucSlotstate>(UpdateWatcherGetSlotStatesResponseEvent);
                getSlotStatesResonseEvent.Raise(response);
            };

            using var cancellationTokenSource = new CancellationTokenSource();
            using PosixSignalRegistration closeSignal = PosixSignalRegistration.Create(PosixSignal.SIGTERM, (c) =>
            {
                Log.Write(() => String.Format(LogMessages.UpdateWatcher_ExitSignal_, "SIGTERM"));

                // The SIGTERM signal is intercepted to prevent an immediate process termination.
                c.Cancel = true;

                //The application ends the loop before its termination after SIGTERM signal was sent
                cancellationTokenSource.Cancel();
            });

            // Keep process running to handle D-Bus events and wait till signal
            Log.Write(() => LogMessages.UpdateWatcher_Ready);
            // Polls every 100 ms; once cancelled, Task.Delay's cancellation exception is
            // suppressed, the loop exits on the next check, and leaving Main disposes the signal
            // registration and token source.
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                await Task.Delay(100, cancellationTokenSource.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }
    }
}
