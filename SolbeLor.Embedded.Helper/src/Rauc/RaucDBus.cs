using SolbeLor.BaseCommon;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using Tmds.DBus;

namespace SolbeLor.Embedded.Helper.Rauc
{
    /// <summary>
    /// The installer interface of the update service (RAUC) on the system bus.
    /// </summary>
    [DBusInterface("de.pengutronix.rauc.Installer")]
    public interface IInstaller : IDBusObject
    {
        Task InstallBundleAsync(string source, IDictionary<string, object> args);

        Task<(string slotName, string message)> MarkAsync(string state, string slotIdentifier);

        Task<(string, IDictionary<string, object>)[]> GetSlotStatusAsync();

        Task<IDisposable> WatchCompletedAsync(Action<int> handler, Action<Exception>? onError = null);

        Task<InstallerProperties> GetAllAsync();

        Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
    }

    /// <summary>
    /// Connection of the update watcher (and board init) to the update service. Progress and end of
    /// an installation are passed on to the other programs as system events.
    /// </summary>
    public static class RaucDBus
    {
        private const string ServiceName = "de.pengutronix.rauc";

        private static Connection? connection;
        private static IInstaller? installer;
        private static IDisposable? completedWatcher;
        private static IDisposable? propertiesWatcher;
        private static volatile bool installationInProgress;

        /// <summary>
        /// True while no installation started here has completed.
        /// </summary>
        public static bool NoInstallationInProgress => !installationInProgress;

        public static async Task ConnectAsync()
        {
            connection = new Connection(Address.System);
            await connection.ConnectAsync().ConfigureAwait(false);
            installer = connection.CreateProxy<IInstaller>(ServiceName, ObjectPath.Root);
        }

        public static void Disconnect()
        {
            completedWatcher?.Dispose();
            propertiesWatcher?.Dispose();
            connection?.Dispose();
            connection = null;
            installer = null;
        }

        /// <summary>
        /// Passes the end of an installation on as <see cref="RaucInstallationCompleted"/>.
        /// </summary>
        public static async Task WatchCompletedAsync()
        {
            completedWatcher = await Installer.WatchCompletedAsync(async status =>
            {
                var properties = await Installer.GetAllAsync().ConfigureAwait(false);
                installationInProgress = false;
                Log.Write(() => $"Installation completed: {status} {properties.LastError}", "UpdateWatcher");
                new GlobalSystemEvent<RaucInstallationCompleted>(CommonBodeDefinitions.UpdateWatcherInstallationDoneEventId)
                    .Raise(new RaucInstallationCompleted(status, properties.LastError));
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes each progress step of an installation on as <see cref="RaucInstallationProgress"/>.
        /// </summary>
        public static async Task WatchPropertiesAsync()
        {
            propertiesWatcher = await Installer.WatchPropertiesAsync(changes =>
            {
                if (!changes.Changed.Any(c => c.Key == nameof(InstallerProperties.Progress)))
                {
                    return;
                }

                // The step of this change, in the order of the changes (read back, a later one may stand there).
                var (percentage, message, nestingDepth) = changes.GetStruct<(int, string, int)>(nameof(InstallerProperties.Progress))!.Value;
                new GlobalSystemEvent<RaucInstallationProgress>(CommonBodeDefinitions.UpdateWatcherInstallationStepEventId)
                    .Raise(new RaucInstallationProgress(percentage, message, nestingDepth));
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts the installation of the bundle; its end is reported by <see cref="WatchCompletedAsync"/>.
        /// </summary>
        public static async Task InstallBundleAsync(string fileName)
        {
            installationInProgress = true;
            try
            {
                await Installer.InstallBundleAsync(fileName, new Dictionary<string, object>()).ConfigureAwait(false);
            }
            catch (DBusException exp)
            {
                installationInProgress = false;
                Log.Write(() => exp.Message, "UpdateWatcher", LogLevel.Error, null, exp);
                new GlobalSystemEvent<RaucInstallationCompleted>(CommonBodeDefinitions.UpdateWatcherInstallationDoneEventId)
                    .Raise(new RaucInstallationCompleted(1, exp.ErrorMessage));
            }
        }

        /// <summary>
        /// Name and status values of each slot.
        /// </summary>
        public static Task<(string, IDictionary<string, object>)[]> GetSlotStatusAsync() => Installer.GetSlotStatusAsync();

        /// <summary>
        /// Marks the booted slot ("good" or "bad").
        /// </summary>
        public static Task<(string slotName, string message)> MarkAsync(string state) => Installer.MarkAsync(state, "booted");

        private static IInstaller Installer =>
            installer ?? throw new InvalidOperationException($"{nameof(RaucDBus)}: {nameof(ConnectAsync)} first");
    }
}
