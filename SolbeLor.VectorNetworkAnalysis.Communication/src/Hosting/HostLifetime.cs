/*
 * Acts as the host's IHostLifetime. Starting it hooks status logging, SIGINT/SIGQUIT/SIGTERM and
 * Ctrl+C. Any of those signals or the key leads to a stop request followed by a forced process
 * exit with code 0. WaitForStartAsync installs the hooks and returns at once, and Dispose removes
 * them. The POSIX handler and the Ctrl+C handler share Shutdown, and each marks its event as
 * cancelled before calling it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System.Runtime.InteropServices;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Hosting
{
    public class HostLifetime : IHostLifetime, IDisposable
    {
        /// <summary>
        /// When status messages are suppressed these registrations stay at their default value, and
        /// disposing a default registration does nothing, so Dispose needs no check.
        /// </summary>
        private CancellationTokenRegistration applicationStartedRegistration;
        private CancellationTokenRegistration applicationStoppingRegistration;
        private PosixSignalRegistration? sigIntRegistration;
        private PosixSignalRegistration? sigQuitRegistration;

        private PosixSignalRegistration? sigTermRegistration;

        private ConsoleLifetimeOptions Options { get; }

        private IHostEnvironment Environment { get; }

        private IHostApplicationLifetime ApplicationLifetime { get; }

        private ILogger<HostLifetime> Logger { get; }

        public HostLifetime(IOptions<ConsoleLifetimeOptions> options, IHostEnvironment environment, IHostApplicationLifetime applicationLifetime, ILogger<HostLifetime> logger)
        {
            Options = options.Value;
            Environment = environment;
            ApplicationLifetime = applicationLifetime;
            Logger = logger;
        }

        public Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            if (!Options.SuppressStatusMessages)
            {
                // The instance is passed as callback state, so the lambdas capture nothing.
                applicationStartedRegistration = ApplicationLifetime.ApplicationStarted.Register(s => ((HostLifetime)s!).OnApplicationStarted(), this);
                applicationStoppingRegistration = ApplicationLifetime.ApplicationStopping.Register(s => ((HostLifetime)s!).OnApplicationStopping(), this);
            }

            void HandlePosixSignal(PosixSignalContext context)
            {
                // A handler registered later (the device host's keep-alive) has taken the signal.
                if (context.Cancel)
                {
                    return;
                }

                Logger.LogInformation("POSIX signal received...");
                // Setting Cancel suppresses the runtime's default reaction to the signal, which
                // leaves termination to Shutdown.
                context.Cancel = true;
                Shutdown();
            }

            // Signals are hooked even when status messages are suppressed. All three share one
            // handler, so each one leads to the same shutdown.
            sigIntRegistration = PosixSignalRegistration.Create(PosixSignal.SIGINT, HandlePosixSignal);
            sigQuitRegistration = PosixSignalRegistration.Create(PosixSignal.SIGQUIT, HandlePosixSignal);
            sigTermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, HandlePosixSignal);

            Console.CancelKeyPress += OnCancelKeyPressed;

            // This completes immediately, so host start-up is never held back by this lifetime.
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Console.WriteLine("StopAsync was called");
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            Console.CancelKeyPress -= OnCancelKeyPressed;

            sigIntRegistration?.Dispose();
            sigQuitRegistration?.Dispose();
            sigTermRegistration?.Dispose();

            applicationStartedRegistration.Dispose();
            applicationStoppingRegistration.Dispose();
        }

        private void OnApplicationStarted()
        {
            Logger.LogInformation("Application started. Press Ctrl+C to shut down.");
            Logger.LogInformation("Hosting environment: {EnvName}", Environment.EnvironmentName);
            Logger.LogInformation("Content root path: {ContentRoot}", Environment.ContentRootPath);
        }

        private void OnApplicationStopping()
        {
            Logger.LogInformation("Application is shutting down...");
        }

        private void OnCancelKeyPressed(object? sender, ConsoleCancelEventArgs e)
        {
            Logger.LogInformation("Ctrl+C has been pressed...");
            // Setting Cancel keeps the runtime from ending the process on Ctrl+C, so Shutdown
            // decides how it ends.
            e.Cancel = true;
            Shutdown();
        }

        private void Shutdown()
        {
            // StopApplication only requests the stop and returns. Exit then runs on a pool thread,
            // so the handler that called Shutdown returns instead of blocking inside process exit.
            // The exit code is 0 whichever signal or key started it.
            ApplicationLifetime.StopApplication();
            Task.Run(() => System.Environment.Exit(0));
        }
    }
}
