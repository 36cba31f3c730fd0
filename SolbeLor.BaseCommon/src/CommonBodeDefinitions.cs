using System;
using System.IO;
using System.Runtime.InteropServices;
using SolbeLor.BaseCommon.Properties;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.BaseCommon
{
    /// <summary>
    /// common definition for bode platform
    /// </summary>
    public static class CommonBodeDefinitions
    {
        #region FIELDS

        /// <summary>
        /// folder in which the board's data flash, run, log, variables, configuration and program folders
        /// lie: empty on the board; the environment variable SOLBELOR_BOARD_ROOT moves them below another
        /// folder (tests, board stand-in)
        /// </summary>
        public static readonly string BoardRoot =
            Environment.GetEnvironmentVariable("SOLBELOR_BOARD_ROOT") ?? string.Empty;

        /// <summary>
        /// current calibration version
        /// </summary>
        public static readonly Version InternalDeviceCalibrationVersion = new(1, 5);

        /// <summary>
        /// flag that indicates whether or not logging output should redirected to console
        /// </summary>
        public static readonly bool LogOutputToConsole = false;
        /// <summary>
        /// No value is assigned, so this stays at the default for string.
        /// </summary>
        public static readonly string CertificateWebUiPassword = default;

        /// <summary>
        ///     the web ui certificate key length
        /// </summary>
        public static readonly int CertificateWebUiKeyLength =
            4096;

        /// <summary>
        ///     valid interval duration of validity of the web ui certificate (days)
        /// </summary>
        public static readonly int CertificateWebUiKeyValidPeriod =
            3 * 365;

        /// <summary>
        /// time till factory reset is triggered
        /// </summary>
        public static readonly int
            FactoryResetAfterMSeconds = 3 * 1000;

        /// <summary>
        /// interval in milliseconds to evaluate service timed action
        /// </summary>
        public static readonly int TimedServiceInterval = 50;

        /// <summary>
        /// waiting time in milliseconds before systemconfiguration is triggered to apply the new configuration
        /// </summary>
        public static readonly
            int WaitingTimeConfigSyncProcess = 1000;

        /// <summary>
        /// waiting time in milliseconds before new networksettings are configured
        /// </summary>
        public static readonly
            int WaitingTimeSystemConfigurationProcess = 1000;

        /// <summary>
        /// waiting time in milliseconds before webinterface presents device settings from settings.xml after factory reset
        /// </summary>
        public static readonly
            int WaitingTimeWebInterfaceAfterFactoryReset = 1000;

        /// <summary>
        /// waiting time in milliseconds before new networksettings are configured after network setting changed
        /// </summary>
        public static readonly
            int WaitingTimeNetworkSettingsChangedConfigSync = 5000;

        /// <summary>
        /// This value is derived from the config sync wait: 5000 + 2000 = 7000. So the web UI
        /// always waits 2000 longer than config sync, and changing the config sync value moves this
        /// one too. Static readonly fields start in the order they are written. If this line moved
        /// above WaitingTimeNetworkSettingsChangedConfigSync, it would read 0 there and become
        /// 2000.
        /// </summary>
        public static readonly
            int WaitingTimeNetworkSettingsChangedWebUi =
                WaitingTimeNetworkSettingsChangedConfigSync + 2000;

        /// <summary>
        /// The name carries no unit. Check how the value is used before changing it. The other
        /// waiting times in this class are in milliseconds.
        /// </summary>
        public static readonly
            int WebinterfaceRebootDelay = 20000;

        /// <summary>
        /// time how long a connector process can be unresponsive before
        /// this process is treaded as lost connection
        /// </summary>
        public static readonly
            TimeSpan RemoteDeviceStatusTimeout =
                TimeSpan.FromMilliseconds(Settings.Default.RemoteDeviceStatusTimeout);

        /// <summary>
        /// Maximum amount for restarting crashed processes
        /// </summary>
        public static readonly
            int ProcessRestartCount = 3;

        /// <summary>
        /// username for unix rights in context of webinterface
        /// </summary>
        public static readonly string UsernameWebInterface =
            "web";
        /// <summary>
        /// Account for the config sync process.
        /// </summary>
        public static readonly string UsernameConfigSync = "config";
        /// <summary>
        /// Account for the management host.
        /// </summary>
        public static readonly
            string UsernameManagementHost = "mgnt";
        /// <summary>
        /// Account for the SCPI runner.
        /// </summary>
        public static readonly
            string UsernameScpiRunner = "scpi";
        /// <summary>
        /// The factory reset handler, system configuration and log backup all run under the same
        /// root account. A change to one of them does not change the others.
        /// </summary>
        public static readonly
            string UsernameFactoryReset = "root";
        /// <summary>
        /// This is the same account as UsernameFactoryReset, kept as its own field.
        /// </summary>
        public static readonly
            string UsernameSystemConfiguration = "root";
        /// <summary>
        /// This is the same account as UsernameFactoryReset, kept as its own field.
        /// </summary>
        public static readonly
            string UsernameLogBackup = "root";

        /// <summary>
        /// filter for open filedialog dialog for the file upload
        /// </summary>
        public static readonly
            string UploadBundleFileFilter = ".bundle";
        /// <summary>
        /// Both allowed extensions are held in one comma-separated string. Callers that need them
        /// one by one must split it, including the space.
        /// </summary>
        public static readonly string UploadCertificateFileFilter = ".crt, .pfx";

        /// <summary>
        /// filename for the console to write the device logs in realtime
        /// </summary>
        public static readonly string SerialConsoleFileName =
            "/dev/ttymxc2";

        /// <summary>
        /// log name for systemconfiguration service
        /// </summary>
        public static readonly string
            SystemConfigurationLogName = "systemConfiguration";

        /// <summary>
        /// log name for measurement host
        /// </summary>
        public static readonly string LocalMeasurementLogName =
            "localMeasurement";

        /// <summary>
        /// Value only public because of compability after software remake
        /// </summary>
        public static readonly string MeasurementHostXmlKeyForCompability =
            "measurementHost";

        /// <summary>
        /// log filename for remote measurement
        /// </summary>
        public static readonly string
            RemoteMeasurementLogFileName = "remoteMeasurement.log";

        /// <summary>
        /// log filename for log backup service
        /// </summary>
        public static readonly string LogBackupLogFileName =
            "logBackup.log";

        /// <summary>
        /// log filename for management host service
        /// </summary>
        public static readonly string
            ManagementHostLogFileName = "managementProcess.log";

        /// <summary>
        /// log filename for process watcher service
        /// </summary>
        public static readonly string
            ProcessWatcherLogFileName = "processWatcher.log";

        /// <summary>
        /// log filename for system configuration service
        /// </summary>
        public static readonly string
            SystemConfigurationLogFileName = "systemConfiguration.log";

        /// <summary>
        /// log filename for update watcher service
        /// </summary>
        public static readonly string
            UpdateWatcherLogFileName = "updateWatcher.log";

        /// <summary>
        /// log filename for web interface service
        /// </summary>
        public static readonly string
            WebInterfaceLogFileName = "webInterface.log";

        /// <summary>
        /// log filename for local measurement service
        /// </summary>
        public static readonly string
            LocalMeasurementLogFileName = "localMeasurement.log";

        /// <summary>
        /// pidfile which contains the current service id
        /// </summary>
        public static readonly string PidFileName =
            BoardRoot + "/var/run/{0}.pid";
        /// <summary>
        /// This is a fixed pid file path for board init, not built from the PidFileName template.
        /// </summary>
        public static readonly string BoardInitPidFile =
            "/var/run/boardInit.pid";
        /// <summary>
        /// This is the same file that ResolvConfigFile returns on Linux. The two are defined
        /// separately, so keep them in step.
        /// </summary>
        public static readonly string PathToDnsFile =
            "/etc/resolv.conf";

        /// <summary>
        /// name of internal calibration file
        /// </summary>
        public static readonly
            string InternalDeviceCalibrationFileName =
                "InternalDeviceCalibration.{0}.ical";

        /// <summary>
        /// filepath to json file with hosts that define
        /// which processes will be treated as auto start
        /// in resume state
        /// </summary>
        public static readonly string AutoStartHostsFile =
            "autoStartHosts.json";

        /// <summary>
        /// path to linux etc
        /// </summary>
        public static readonly string PathToEtcFolder = BoardRoot + "/etc";

        /// <summary>
        /// path to variables folder
        /// </summary>
        public static readonly
            string PathToVariablesFolder = BoardRoot + "/etc/variables";

        /// <summary>
        /// path to linux log files
        /// </summary>
        public static readonly string PathToLogFiles =
            BoardRoot + "/var/log";

        /// <summary>
        /// Path to tmp files
        /// </summary>
        public static readonly string PathToTempLogFiles = "/tmp";
        /// <summary>
        /// This is written as a literal, not combined from PathToTempLogFiles. Changing that field
        /// does not move this path.
        /// </summary>
        public static readonly string PathToZippedLogFile =
            "/tmp/logzip";

        /// <summary>
        /// path to linux share
        /// </summary>
        public static readonly string PathToSharedUser = "/usr/share";
        /// <summary>
        /// This is written as a literal, not combined from PathToSharedUser. Changing that field
        /// does not move this path.
        /// </summary>
        public static readonly
            string PathToLogFileBackup = BoardRoot + "/usr/share/logBackup";

        /// <summary>
        /// Alias for userdata folder
        /// </summary>
        public static readonly string UserDataFolderName =
            "userdata";

        /// <summary>
        /// Alias for usersettings folder
        /// </summary>
        public static readonly string UserSettingFolderName =
            "usersettings";

        /// <summary>
        /// full name of calibration folder
        /// </summary>
        public static readonly
            string PathToSharedUserCalibration = "/usr/share/usercal";

        /// <summary>
        /// file extension for user data
        /// </summary>
        public static readonly
            string UserDataFileExtension = ".bodeUserData";

        /// <summary>
        /// file extension for user settings
        /// </summary>
        public static readonly string UserSettingsFileExtension =
            ".bodeUserSettings";

        /// <summary>
        /// name of user data file
        /// </summary>
        public static readonly string UserDataFileName =
            "bode500_{0}" + UserDataFileExtension;

        /// <summary>
        /// name of user settings file
        /// </summary>
        public static readonly
            string UserSettingsFileName =
                "bode500_{0}" + UserSettingsFileExtension;

        /// <summary>
        /// filename for user settings
        /// </summary>
        public static readonly
            string DeviceSettingsFileName = "settings.xml";

        /// <summary>
        /// This is only a name. DeviceSettingsFileName is defined separately. OldDeviceSettingsFile
        /// places this name in the same folder as the device settings file on both platforms.
        /// </summary>
        public static readonly
            string OldDeviceSettingsFileName = "settings.old";

        /// <summary>
        /// file extension for calibration files
        /// </summary>
        public static readonly
            string CalibrationFileExtension = ".mcalx";

        /// <summary>
        /// This is a plain file name. SystemLogFile combines it with the platform log folder.
        /// </summary>
        public static readonly string SystemLogFileName = "syslog";
        /// <summary>
        /// This is the error log, kept next to syslog under the same base name.
        /// </summary>
        public static readonly string SystemErrorLogFileName =
            "syslog.error";
        /// <summary>
        /// This is a plain file name. BoardInitLogFile combines it with the log folder on Linux, or
        /// with the testing folder on Windows.
        /// </summary>
        public static readonly
            string BoardInitLogFileName = "boardInit.log";
        /// <summary>
        /// This is a separate board init log name used at startup, distinct from
        /// BoardInitLogFileName.
        /// </summary>
        public static readonly string BoardInitLogFileNameStartup =
            "boardInit.1970";

        /// <summary>
        /// path to linux file system of flash partition
        /// </summary>
        public static readonly
            string PathToDataFlash = BoardRoot + "/mnt/board_data";

        /// <summary>
        /// path to directory of linux tool scripts
        /// </summary>
        public static readonly string PathToSolbeLorTools =
            BoardRoot + "/usr/solbelor";

        /// <summary>
        /// working directory of webinterface
        /// </summary>
        public static readonly string WebInterfaceWorkingDirectory =
            "/www/web";

        /// <summary>
        /// This is a fixed Linux USB bus path with no Windows variant.
        /// </summary>
        public static readonly string UsbPortDirectory =
            "/dev/bus/usb/001";

        /// <summary>
        /// This is a relative folder name. It has no meaning until it is combined with a content
        /// root.
        /// </summary>
        public static readonly string WebRootFolder = "wwwroot";
        /// <summary>
        /// This is computed once, when the class is first used. On Windows it sits under the common
        /// application data folder. Elsewhere it is a subfolder of PathToDataFlash. PathToDataFlash
        /// is declared earlier in the file, so it is already set when this line runs. Keep that
        /// order.
        /// </summary>
        public static readonly string WebKeyFolder =
            RuntimeInformation.IsOSPlatform(
                    OSPlatform.Windows) ?
                Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions
                        .CommonAppDataFolder, "WebInterface") :
                Path.Combine(PathToDataFlash, "webKey");

        /// <summary>
        /// working directory of process watcher
        /// </summary>
        public static readonly string
            ProcessWatcherWorkingDirectory =
                Path.Combine(PathToSolbeLorTools, "ProcessWatcher");

        /// <summary>
        /// working directory of board init process
        /// </summary>
        public static readonly string BoardInitWorkingDirectory =
            Path.Combine(PathToSolbeLorTools, "BoardInit");

        /// <summary>
        /// working directory of management host
        /// </summary>
        public static readonly string
            ManagementHostWorkingDirectory =
                Path.Combine(PathToSolbeLorTools, "ManagementHost");

        /// <summary>
        /// working directory of factory reset handler
        /// </summary>
        public static readonly string
            FactoryResetHandlerWorkingDirectory =
                Path.Combine(PathToSolbeLorTools, "FactoryResetHandler");

        /// <summary>
        /// working directory of system configuration
        /// </summary>
        public static readonly string
            SystemConfigurationWorkingDirectory =
                Path.Combine(PathToSolbeLorTools,
                    "SystemConfiguration");

        /// <summary>
        /// working directory of update watcher
        /// </summary>
        public static readonly string
            UpdateWatcherWorkingDirectory =
                Path.Combine(PathToSolbeLorTools, "UpdateWatcher");

        /// <summary>
        /// working directory of scpi runner service
        /// </summary>
        public static readonly string ScpiRunnerWorkingDirectory =
            Path.Combine(PathToSolbeLorTools, "ScpiRunner");

        /// <summary>
        /// working directory for log backup service
        /// </summary>
        public static readonly string LogBackupWorkingDirectory =
            Path.Combine(PathToSolbeLorTools, "LogBackup");

        /// <summary>
        /// absolut path of calibration file
        /// </summary>
        public static readonly
            string CalibrationFile = Path.Combine(PathToDataFlash,
                "calibration.xml");

        /// <summary>
        /// filename of mac address of usb interface
        /// </summary>
        public static readonly
            string UsbMacAddressFile = Path.Combine(PathToDataFlash,
                "usbaddr");

        /// <summary>
        ///filename of mac address of ethernet interface 0
        /// </summary>
        public static readonly
            string Eth0MacAddressFile = Path.Combine(PathToDataFlash,
                "eth0addr");

        /// <summary>
        /// folder with packages that should be executed on the host
        /// </summary>
        public static readonly string HostPackagesFolder =
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "DeviceCommunicationHost")
                : BoardRoot + "/usr/solbelor/hosts";

        /// <summary>
        /// path to upload file system
        /// </summary>
        public static string PathToUploadFolder =
            PathToTempFolder;

        /// <summary>
        /// lockname for start process management host after board init process
        /// </summary>
        public static readonly string
            ManagementHostStartLockId =
                "START_MANAGEMENT_HOST_AFTER_BOARD_INIT";

        /// <summary>
        /// lockname for start process console core after board init process
        /// </summary>
        public static readonly string
            ConsoleCoreStartLockId =
                "START_CONSOLE_CORE_AFTER_BOARD_INIT";

        /// <summary>
        /// lockname for start process process watcher after board init process
        /// </summary>
        public static readonly string
            ProcessWatcherStartLockId =
                "START_PROCESS_WATCHER_AFTER_BOARD_INIT";

        /// <summary>
        /// eventId to request the current user of the device
        /// </summary>
        public static readonly string GetCurrentUserEventId =
            "GET_DEVICE_CURRENT_USER";

        /// <summary>
        /// eventId with the info about the current user of the device
        /// </summary>
        public static readonly
            string CurrentUserEventId = "DEVICE_CURRENT_USER_INFO";

        /// <summary>
        /// eventId for change state event from process watcher
        /// </summary>
        public static readonly string
            DeviceStatusChangedEventId = "DEVICE_STATUS_CHANGED";

        /// <summary>
        /// update permissions of userdata
        /// </summary>
        public static readonly string
            UpdatePermissionOfUserDataEventId =
                "UPDATE_PERMISSION_OF_USERDATA";

        /// <summary>
        /// eventId for web interface saves settings
        /// </summary>
        public static readonly
            string WebInterfaceSaveSettingsEventId =
                "WEBINTERFACE_SAVE_SETTINGS";

        /// <summary>
        /// eventId for web interface saves datetime
        /// </summary>
        public static readonly
            string WebInterfaceSaveDateTimeEventId =
                "WEBINTERFACE_SAVE_DATETIME";

        /// <summary>
        /// eventId for web interface to clear logfiles
        /// </summary>
        public static readonly
            string WebInterfaceClearLogFileEventId =
                "WEBINTERFACE_CLEAR_LOGFILE";

        /// <summary>
        /// eventId for web interface resets to factory default
        /// </summary>
        public static readonly
            string WebInterfaceResetToFactoryDefaultEventId =
                "WEBINTERFACE_RESET_TO_FACTORY_DEFAULT";

        /// <summary>
        /// eventId for web interface load settings
        /// </summary>
        public static readonly string WebInterfaceLoadSettingsEventId =
                "WEBINTERFACE_LOAD_SETTINGS";

        /// <summary>
        /// eventId for web interface change settings triggered
        /// </summary>
        public static readonly
            string WebInterfaceChangeSettingsStartEventId =
                "WEBINTERFACE_CHANGE_SETTINGS_START";

        /// <summary>
        /// eventId for web interface change settings done
        /// </summary>
        public static readonly
            string WebInterfaceChangeSettingsEndEventId =
                "WEBINTERFACE_CHANGE_SETTINGS_END";

        /// <summary>
        /// eventId for web interface reboots the device
        /// </summary>
        public static readonly
            string WebInterfaceRebootDeviceResetEventId =
                "WEBINTERFACE_REBOOT_DEVICE";

        /// <summary>
        /// eventId for web interface change led settings
        /// </summary>
        public static readonly
            string WebInterfaceChangeLedSettingsEventId =
                "WEBINTERFACE_CHANGE_LED";

        /// <summary>
        /// eventId for web interface to request network interface data
        /// </summary>
        public static readonly
            string GetNetworkInterfaceDataEventId =
                "GET_NETWORK_INTERFACE_DATA";

        /// <summary>
        /// eventId for systemconfiguration
        /// </summary>
        public static readonly string
            WebInterfaceActualIpv4Eth0NetworkSettingsEventId =
                "WEBINTERFACE_ACTUAL_IPV4_ETH0_NETWORK_SETTINGS";

        /// <summary>
        /// eventId for systemconfiguration
        /// </summary>
        public static readonly string
            WebInterfaceActualIpv4Usb0NetworkSettingsEventId =
                "WEBINTERFACE_ACTUAL_IPV4_USB0_NETWORK_SETTINGS";

        /// <summary>
        /// eventId for systemconfiguration
        /// </summary>
        public static readonly string
            WebInterfaceActualIpv6Eth0NetworkSettingsEventId =
                "WEBINTERFACE_ACTUAL_IPV6_ETH0_NETWORK_SETTINGS";

        /// <summary>
        /// eventId for systemconfiguration
        /// </summary>
        public static readonly string
            WebInterfaceActualIpv6Usb0NetworkSettingsEventId =
                "WEBINTERFACE_ACTUAL_IPV6_USB0_NETWORK_SETTINGS";

        /// <summary>
        /// eventid template for log config process to inform other processes about an change of the loglevel
        /// </summary>
        public static readonly
            string LogSettingsChangedEventIdTemplate =
                "LOGSETTINGS_{0}_CHANGED";

        /// <summary>
        /// System log settings has changed event id
        /// </summary>
        public static readonly
            string SystemLogSettingsChangedEventId =
                string.Format(LogSettingsChangedEventIdTemplate,
                    SystemConfigurationLogName);

        /// <summary>
        /// Local measurement log settings has changed event id
        /// </summary>
        public static readonly
            string LocalMeasurementLogSettingsChangedEventId =
                string.Format(LogSettingsChangedEventIdTemplate,
                    LocalMeasurementLogName);

        /// <summary>
        /// event about date and time change initiated by user
        /// </summary>
        public static readonly
            string ChangeDateAndTimeAsRootEventId =
                "ROOT_CHANGE_DATE_AND_TIME_EVENT_ID";

        /// <summary>
        /// event that update watcher starts with system update installation
        /// </summary>
        public static readonly
            string UpdateWatcherInstallationStartEventId =
                "UPDATE_START_INSTALLATION";

        /// <summary>
        /// event that update watcher has done the system update installation
        /// </summary>
        public static readonly
            string UpdateWatcherInstallationDoneEventId =
                "UPDATE_INSTALLATION_DONE";

        /// <summary>
        /// event that update watcher reports a step of the system update installation
        /// </summary>
        public static readonly
            string UpdateWatcherInstallationStepEventId =
                "UPDATE_INSTALLATION_STEP";

        /// <summary>
        /// event to get the states of update slot
        /// </summary>
        public static readonly
            string UpdateWatcherGetSlotStatesEvent =
                "RAUC_GET_SLOT_STATUS";

        /// <summary>
        /// response event with the states of update slot
        /// </summary>
        public static readonly
            string UpdateWatcherGetSlotStatesResponseEvent =
                "RAUC_GET_SLOT_STATUS_RESPONSE";

        /// <summary>
        /// event that process watcher restarts service by user command
        /// </summary>
        public static readonly
            string ProcessWatcherRestartServiceEventId =
                "PROCESS_WATCHER_MANUAL_RESTART";

        /// <summary>
        /// event that process watcher stops services by user command
        /// </summary>
        public static readonly
            string ProcessWatcherStopServiceEventId =
                "PROCESS_WATCHER_MANUAL_STOP";

        /// <summary>
        /// event that process watcher starts service by user command
        /// </summary>
        public static readonly
            string ProcessWatcherStartServiceEventId =
                "PROCESS_WATCHER_MANUAL_START";

        /// <summary>
        /// event that log backup service has done the log file backup
        /// </summary>
        public static readonly string LogFilesBackupDoneEventId =
            "LOG_FILES_BACKUP_DONE";

        /// <summary>
        /// event that log backup service has starts the log file backup
        /// </summary>
        public static readonly
            string LogFilesBackupTriggerEventId =
                "LOG_FILES_BACKUP_TRIGGERED";

        /// <summary>
        /// allow bind to port 80 for non-root processes
        /// </summary>
        public static readonly string AllowPort80ToNonRootProcess =
            "sysctl -w net.ipv4.ip_unprivileged_port_start=80";

        /// <summary>
        /// absolut path of version file
        /// </summary>
        public static string ImageVersionFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "swversion.txt")
                : Path.Combine(PathToVariablesFolder, "swversion");

        /// <summary>
        /// absolut path of version file after image build
        /// </summary>
        public static
            string ImageVersionFileAfterBuild =>
                RuntimeInformation.IsOSPlatform(OSPlatform
                    .Windows)
                    ? Path.Combine(
                        DirectoryHelper
                            .CommonApplicationDataFolder,
                        CommonPathDefinitions
                            .CommonAppDataFolder,
                        "EmbeddedDevice", "swversion.txt")
                    : Path.Combine(PathToEtcFolder, "swversion");

        /// <summary>
        /// absolut path of serial number file
        /// </summary>
        public static string SerialNumberFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions
                        .CommonAppDataFolder,
                    "EmbeddedDevice",
                    "serialnumber.txt")
                : Path.Combine(
                    PathToVariablesFolder,
                    "serialnumber");

        /// <summary>
        /// absolut path of network management port file
        /// </summary>
        public static string ManagementPortFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions
                        .CommonAppDataFolder,
                    "EmbeddedDevice",
                    "managementPort.txt")
                : Path.Combine(
                    PathToVariablesFolder,
                    "managementPort");

        /// <summary>
        /// absolut path of device type file
        /// </summary>
        public static string DeviceTypeFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions
                        .CommonAppDataFolder,
                    "EmbeddedDevice", "devicetype.txt")
                : Path.Combine(PathToVariablesFolder, "devicetype");

        /// <summary>
        /// default management port
        /// </summary>
        public static readonly
            ushort DefaultManagementPort = 8080;

        /// <summary>
        /// path to demo console executable
        /// </summary>
        public static string DemoConsoleExecutable =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? @"..\..\..\SolbeLor.Embedded.DemoConsole\bin\Debug\demoConsole.exe"
                : @"/usr/devtools/SolbeLor.Embedded.DemoConsole/demoConsole";

        /// <summary>
        /// relative path to build date file
        /// </summary>
        public static
            string BoardInitBuildDateFile =>
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? @"..\SolbeLor.Embedded.BoardInit\Resources\BuildDate.txt"
                    : Path.Combine(BoardInitWorkingDirectory,
                        "Resources", "BuildDate.txt");

        /// <summary>
        /// relative path to build date file
        /// </summary>
        public static
            string SystemConfigurationDateFile =>
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? @"..\SolbeLor.Embedded.SystemConfiguration\Resources\BuildDate.txt"
                    : Path.Combine(SystemConfigurationWorkingDirectory,
                        "Resources", "BuildDate.txt");

        /// <summary>
        /// relative path to build date file
        /// </summary>
        public static
            string ProcessWatcherDateFile =>
                RuntimeInformation.IsOSPlatform(
                        OSPlatform.Windows) ?
                    @"..\SolbeLor.Embedded.ProcessWatcher\Resources\BuildDate.txt" :
                    Path.Combine(
                        ProcessWatcherWorkingDirectory,
                        "Resources", "BuildDate.txt");

        /// <summary>
        /// relative path to build date file
        /// </summary>
        public static
            string ManagementHostDateFile =>
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? @"..\SolbeLor.Embedded.ManagementHost\Resources\BuildDate.txt"
                    : Path.Combine(ManagementHostWorkingDirectory,
                        "Resources", "BuildDate.txt");

        /// <summary>
        /// relative path to build date file
        /// </summary>
        public static
            string FactoryResetHandlerDateFile =>
                RuntimeInformation.IsOSPlatform(
                        OSPlatform.Windows) ?
                    @"..\SolbeLor.Embedded.FactoryResetHandler\Resources\BuildDate.txt" :
                    Path.Combine(
                        FactoryResetHandlerWorkingDirectory,
                        "Resources", "BuildDate.txt");

        /// <summary>
        /// relative path to build date file
        /// </summary>
        public static
            string UpdateWatcherDateFile =>
                RuntimeInformation.IsOSPlatform(
                        OSPlatform.Windows) ?
                    @"..\SolbeLor.Embedded.UpdateWatcher\Resources\BuildDate.txt" :
                    Path.Combine(
                        UpdateWatcherWorkingDirectory,
                        "Resources", "BuildDate.txt");

        /// <summary>
        /// relative path to build date file
        /// </summary>
        public static
            string ScpiRunnerDateFile =>
                RuntimeInformation.IsOSPlatform(
                        OSPlatform.Windows) ? string.Empty :
                    Path.Combine(
                        ScpiRunnerWorkingDirectory,
                        "Resources", "BuildDate.txt");

        /// <summary>
        /// relative path to build date file
        /// </summary>
        public static
            string LogBackupDateFile =>
                RuntimeInformation.IsOSPlatform(
                        OSPlatform.Windows) ?
                    string.Empty :
                    Path.Combine(
                        LogBackupWorkingDirectory,
                        "Resources", "BuildDate.txt");

        /// <summary>
        /// name of device certificate pem file
        /// </summary>
        public static
            string DeviceCertificateFilePem =>
                RuntimeInformation.IsOSPlatform(
                        OSPlatform.Windows) ?
                    string.Empty :
                    Path.Combine(PathToDataFlash,
                        "Bode500Communication.pem");

        /// <summary>
        /// name of certificate used by the web ui certificate pfx file
        /// </summary>
        public static
            string CertificateWebUiFile =>
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? Path.Combine(Path.GetTempPath(),
                        "certificateWebUi.pfx")
                    : Path.Combine(PathToSharedUser,
                        "certificateWebUi.pfx");

        /// <summary>
        /// Name of the user certificate file
        /// </summary>
        public static string
            UserCertificateWebUiFile =>
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? string.Empty
                    : Path.Combine(PathToSharedUser,
                        "userCertificateWebUi.pfx");

        /// <summary>
        /// port number for web interface http binding
        /// </summary>
        public static int WebInterfaceHttpPort =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? 5002
                : 80;

        /// <summary>
        /// port number for web interface https binding
        /// </summary>
        public static int WebInterfaceHttpsPort =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? 8443
                : 443;

        #endregion

        #region PROPERTIES

        /// <summary>
        /// path of default usb network configuration
        /// </summary>
        public static string DefaultUsbNetworkFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "Testing", "usbNetwork.config")
                : "/usr/devtools/usbNetwork.config";

        /// <summary>
        /// path of board init log file
        /// </summary>
        public static string BoardInitLogFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "Testing", BoardInitLogFileName)
                : Path.Combine(PathToLogFiles, BoardInitLogFileName);

        /// <summary>
        /// path of ifupdown configuration
        /// </summary>
        public static string IfUpDownConfigFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "Testing", "ifupdown.conf")
                : BoardRoot + "/etc/network/ifupdown.conf";

        /// <summary>
        /// path of resolver configuration
        /// </summary>
        public static string ResolvConfigFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "Testing", "resolv.conf")
                : BoardRoot + "/etc/resolv.conf";

        /// <summary>
        /// path of fw_printenv lock file
        /// </summary>
        public static string FwPrintenvLockFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? string.Empty
                : "/var/lock/fw_printenv.lock";

        /// <summary>
        /// path of udhcpd configuration
        /// </summary>
        public static string PathToUdhcpdConfigFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "Testing", "udhcpd.conf")
                : BoardRoot + "/etc/udhcpd.conf";

        /// <summary>
        /// path of usb network serial number file
        /// </summary>
        public static string PathToUsbNetSerialnumber =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? string.Empty
                : Path.Combine(PathToVariablesFolder, "usbnet_serialnumber");

        /// <summary>
        /// path to temp folder
        /// </summary>
        public static string PathToTempFolder =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.GetTempPath()
                : Path.Combine("/tmp");

        /// <summary>
        /// content root path of web interface
        /// </summary>
        public static string WebContentRootPath =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.GetFullPath(Directory.GetCurrentDirectory())
                : WebInterfaceWorkingDirectory;

        /// <summary>
        /// absolut path of device settings file
        /// </summary>
        public static string DeviceSettingsFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", DeviceSettingsFileName)
                : Path.Combine(PathToDataFlash, DeviceSettingsFileName);

        /// <summary>
        /// absolut path of old device settings file
        /// </summary>
        public static string OldDeviceSettingsFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", OldDeviceSettingsFileName)
                : Path.Combine(PathToDataFlash, OldDeviceSettingsFileName);

        /// <summary>
        /// absolut path of default usb ipv4 settings file
        /// </summary>
        public static string UsbIp4DefaultSettingsFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "usbIpSettings.xml")
                : Path.Combine(PathToDataFlash, "usbIpSettings.xml");

        /// <summary>
        /// absolut path of system log file
        /// </summary>
        public static string SystemLogFile =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "Logs", SystemLogFileName)
                : Path.Combine(PathToLogFiles, SystemLogFileName);

        /// <summary>
        /// path to log folder
        /// </summary>
        public static string PathToLog =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "Logs")
                : Path.Combine(PathToLogFiles);

        /// <summary>
        /// path to temporary log folder
        /// </summary>
        public static string PathToLogTemp =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "LogsTemp")
                : Path.Combine(PathToTempLogFiles);

        /// <summary>
        /// path to zipped log folder
        /// </summary>
        public static string PathToLogZip =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(
                    DirectoryHelper
                        .CommonApplicationDataFolder,
                    CommonPathDefinitions.CommonAppDataFolder,
                    "EmbeddedDevice", "LogZip")
                : Path.Combine(PathToZippedLogFile);

        #endregion

        /// <summary>
        /// Determines whether the platform is of a certain type
        /// </summary>
        /// <param name="type">type of device to check</param>
        /// <returns>TRUE if device type is of the desired device, FALSE if not, NULL if the type is unkown</returns>
        public static bool? IsDeviceType(DeviceType type)
        {
            // The result has three states. Callers must handle null separately from false, because
            // null means the type is not known here at all.
            switch (type)
            {
                // These types always return false, whether or not the marker file exists. A
                // DeviceType value with no case here falls to default and returns null. Give each
                // new enum value a case, or callers will treat it as unknown.
                case DeviceType.Bode100R2:
                case DeviceType.Bode100:
                case DeviceType.Bode100I7200:
                case DeviceType.Bode500_I7200_A8:
                case DeviceType.Bode100R1:
                case DeviceType.Bode100Bmp:
                    return false;
                case DeviceType.Bode500:
                    // Only Bode500 is detected at run time. The result is true only when the
                    // marker file exists. It is read on every call and never cached, so a
                    // SetDeviceType call made earlier in the same process is seen at once.
                    return File.Exists(Bode500DetectionFile);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sets the device type
        /// </summary>
        /// <param name="type">type of device</param>
        /// <exception cref="InvalidOperationException">platform is not linux</exception>
        /// <exception cref="ArgumentOutOfRangeException">type of device is not supported</exception>
        public static void SetDeviceType(DeviceType type)
        {
            // Creates an empty marker file only when it is missing. An existing file is left as it
            // is, so calling SetDeviceType twice does no harm.
            static void CreateDeviceTypeFile(string path)
            {
                // A missing parent folder or missing rights make File.Create throw. That exception
                // reaches the caller of SetDeviceType unchanged.
                if (!File.Exists(path))
                {
                    // File.Create returns an open stream. Disposing it at once releases the
                    // handle, so later checks and other processes can use the file. The file is
                    // left empty, because only its presence matters.
                    File.Create(path).Dispose();
                    return;
                }
            }

            // Marking only works on Linux. On any other OS this throws, and the OS description
            // becomes the exception message. No file is touched before the check.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                throw new InvalidOperationException(RuntimeInformation.OSDescription);
            }

            // Bode500 is the only type that can be marked. All other types throw, even those
            // IsDeviceType knows. Nothing here removes the marker once it has been written.
            switch (type)
            {
                case DeviceType.Bode500:
                    CreateDeviceTypeFile(Bode500DetectionFile);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        /// <summary>
        /// file that marks the device as Bode 500
        /// </summary>
        private static readonly string Bode500DetectionFile = "/var/Bode500.device";

        /// <summary>
        /// Gets the path to the user defined calibration files that are used by the scpi interface
        /// </summary>
        /// <param name="isEmbedded">specifies whether the target is an embedded device (TRUE) or the devtools (FALSE)</param>
        /// <returns>absolute path to folder</returns>
        public static string PathToUserDefinedScpiCalibrationFiles(bool isEmbedded)
        {
            // The embedded path repeats the PathToSharedUserCalibration literal instead of using
            // that field. If one changes, change the other. The devtools path is built from five
            // parts under the common application data folder.
            return isEmbedded
                ? "/usr/share/usercal"
                : Path.Combine(SolbeLor.Tools.Common.Helper.DirectoryHelper.CommonApplicationDataFolder, SolbeLor.Tools.Common.Helper.CommonPathDefinitions.CommonAppDataFolder, SolbeLor.Tools.Common.Helper.CommonPathDefinitions.CommonBodeFolder, SolbeLor.Tools.Common.Helper.CommonPathDefinitions.CommonScpiFolder, SolbeLor.Tools.Common.Helper.CommonPathDefinitions.CommonCalibrationFolder);
        }
    }
}
