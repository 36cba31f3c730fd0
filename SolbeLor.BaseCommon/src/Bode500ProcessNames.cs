namespace SolbeLor.BaseCommon
{
    /// <summary>
    /// Executable names of the Bode 500 board programs. The process watcher starts each one from its
    /// working directory under this name and compares it with the name the system reports for the
    /// process.
    /// </summary>
    public static class Bode500ProcessNames
    {
        /// <summary>
        /// board init program (its pid file is /var/run/boardInit.pid)
        /// </summary>
        public static readonly string BoardInit = "boardInit";

        /// <summary>
        /// factory reset handler
        /// </summary>
        public static readonly string FactoryResetHandler = "factoryResetHandler";

        /// <summary>
        /// log backup service
        /// </summary>
        public static readonly string LogBackup = "logBackup";

        /// <summary>
        /// management host
        /// </summary>
        public static readonly string ManagementHost = "managementHost";

        /// <summary>
        /// measurement host of one connected instrument
        /// </summary>
        public static readonly string MeasurementHost = "measurementHost";

        /// <summary>
        /// process watcher
        /// </summary>
        public static readonly string ProcessWatcher = "processWatcher";

        /// <summary>
        /// update service of the operating system
        /// </summary>
        public static readonly string Rauc = "rauc";

        /// <summary>
        /// SCPI runner
        /// </summary>
        public static readonly string ScpiRunner = "scpiRunner";

        /// <summary>
        /// system configuration
        /// </summary>
        public static readonly string SystemConfiguration = "systemConfiguration";

        /// <summary>
        /// update watcher
        /// </summary>
        public static readonly string UpdateWatcher = "updateWatcher";

        /// <summary>
        /// web interface
        /// </summary>
        public static readonly string WebInterface = "webInterface";
    }
}
