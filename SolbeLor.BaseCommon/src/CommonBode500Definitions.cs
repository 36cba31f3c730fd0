using System;
using System.IO;
using System.Text;

namespace SolbeLor.BaseCommon
{
    /// <summary>
    /// Definitions of the Bode 500 board: flag files, board values, limits, TPM indices and the keys
    /// of the update service.
    /// </summary>
    public static class CommonBode500Definitions
    {
        #region FIELDS

        /// <summary>
        /// device type written to the device type file of the board
        /// </summary>
        public static readonly string Bode500DeviceType = "Bode500";

        /// <summary>
        /// serial number of a board whose serial number is not yet programmed (new or in service)
        /// </summary>
        public static readonly string InitializationSerialNumber = "000000";

        /// <summary>
        /// A system time before this date has not been set yet (it is older than the image).
        /// </summary>
        public static readonly DateTime DateToCompare = new(2024, 1, 1);

        /// <summary>
        /// command that sets the system time from a time server once
        /// </summary>
        public static readonly string NtpServer = "ntpd -n -q -p pool.ntp.org";

        /// <summary>
        /// time in milliseconds to wait for the time server synchronization
        /// </summary>
        public static readonly int NtpSynchronizationTimeout = 30000;

        /// <summary>
        /// size in bytes of the non-volatile memory of the USB power delivery chip (five sectors of eight bytes)
        /// </summary>
        public static readonly int UsbPdChipNvMemorySize = 40;

        /// <summary>
        /// line of the shipped DHCP server configuration of the USB interface
        /// </summary>
        public static readonly string UdhcpCompareString = "start 192.168.7.1";

        /// <summary>
        /// bytes read from the measurement data interface at once: one 4 KiB page of the QSPI data
        /// </summary>
        public static readonly int MeasurementDataReadBufferSize = 4096;

        /// <summary>
        /// first byte of a measurement command that makes the device deliver data
        /// </summary>
        public static readonly byte MeasurementQueueCommandType = 0x03;

        /// <summary>
        /// lower limit of temperature sensor 1 (source) in °C
        /// </summary>
        public static readonly double LowerTempSensor1Limit = 0;

        /// <summary>
        /// upper limit of temperature sensor 1 (source) in °C
        /// </summary>
        public static readonly double UpperTempSensor1Limit = 85;

        /// <summary>
        /// lower limit of temperature sensor 2 (local oscillator) in °C
        /// </summary>
        public static readonly double LowerTempSensor2Limit = 0;

        /// <summary>
        /// upper limit of temperature sensor 2 (local oscillator) in °C
        /// </summary>
        public static readonly double UpperTempSensor2Limit = 85;

        /// <summary>
        /// free space in bytes that must remain on the drive of the user calibration files for
        /// another file to be saved
        /// </summary>
        public static readonly long FreeSpaceLimit = 10 * 1024 * 1024;

        #endregion

        #region FLAG FILES

        /// <summary>
        /// flag file: the process watcher does not start
        /// </summary>
        public static readonly string NoProcessWatcherFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "noProcessWatcher");

        /// <summary>
        /// flag file: the hardware watchdog is not fed
        /// </summary>
        public static readonly string NoWatchdogFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "noWatchdog");

        /// <summary>
        /// flag file: the system configuration is not started
        /// </summary>
        public static readonly string NoSystemConfigurationFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "noSystemConfiguration");

        /// <summary>
        /// flag file: the update watcher is not started
        /// </summary>
        public static readonly string NoUpdateWatcherFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "noUpdateWatcher");

        /// <summary>
        /// flag file: the management host is not started
        /// </summary>
        public static readonly string NoManagementHostFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "noManagementHost");

        /// <summary>
        /// flag file: the web interface is not started
        /// </summary>
        public static readonly string NoWebInterfaceFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "noWebInterface");

        /// <summary>
        /// flag file: the SCPI runner is not started
        /// </summary>
        public static readonly string NoScpiRunnerFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "noScpiRunner");

        /// <summary>
        /// flag file: the log backup is not started
        /// </summary>
        public static readonly string NoLogBackupFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "noLogBackup");

        /// <summary>
        /// flag file: the factory reset handler is not started
        /// </summary>
        public static readonly string NoFactoryResetHandlerFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "noFactoryResetHandler");

        /// <summary>
        /// flag file: the demo console runs once
        /// </summary>
        public static readonly string RunOneTimeDemoConsoleServiceFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "runOneTimeDemoConsole");

        /// <summary>
        /// flag file: the demo console runs as a service
        /// </summary>
        public static readonly string RunDemoConsoleServiceFile = Path.Combine(CommonBodeDefinitions.PathToDataFlash, "runDemoConsole");

        #endregion

        #region TPM

        /// <summary>
        /// NV index of the serial number
        /// </summary>
        public static readonly uint SerialNumberNvIndex = 0x01000001;

        /// <summary>
        /// defined size in bytes of the serial number NV index
        /// </summary>
        public static readonly ushort SerialNumberNvSize = 16;

        /// <summary>
        /// length in bytes of a serial number
        /// </summary>
        public static readonly int SerialNumberNvDataLength = 6;

        /// <summary>
        /// PCR the serial number read policy is bound to
        /// </summary>
        public static readonly uint SerialNumberPcrIndex = 23;

        /// <summary>
        /// data extended into an unused policy PCR
        /// </summary>
        public static readonly byte[] SerialNumberPcrValue = Encoding.ASCII.GetBytes(Bode500DeviceType);

        /// <summary>
        /// NV index of the production date
        /// </summary>
        public static readonly uint ProductionDateNvIndex = 0x01000002;

        /// <summary>
        /// defined size in bytes of the production date NV index (yyyy-MM-dd)
        /// </summary>
        public static readonly ushort ProductionDateNvSize = 10;

        /// <summary>
        /// PCR the production date read policy is bound to
        /// </summary>
        public static readonly uint ProductionDatePcrIndex = 22;

        /// <summary>
        /// persistent handle of the device key
        /// </summary>
        public static readonly uint DeviceKeyPersistentIndex = 0x81000100;

        #endregion

        #region RAUC

        /// <summary>
        /// slot name of the first application file system
        /// </summary>
        public static readonly string RaucAppFs0 = "appfs.0";

        /// <summary>
        /// slot name of the second application file system
        /// </summary>
        public static readonly string RaucAppFs1 = "appfs.1";

        /// <summary>
        /// slot status key of the installed bundle version
        /// </summary>
        public static readonly string RaucBundleVersion = "bundle.version";

        /// <summary>
        /// slot status key of the installation time
        /// </summary>
        public static readonly string RaucInstallationTimestamp = "installed.timestamp";

        /// <summary>
        /// slot status key of the slot state
        /// </summary>
        public static readonly string RaucSlotstate = "state";

        /// <summary>
        /// value shown for a slot status key that the slot does not report
        /// </summary>
        public static readonly string RaucNotFound = "not found";

        #endregion

        #region MEASUREMENT

        /// <summary>
        /// one block of measurement data: an 8-byte header (status, command index, detector values,
        /// value count) and 84 pairs of 3-byte channel values
        /// </summary>
        public const int MeasurementBlockSize = 512;

        /// <summary>
        /// one measurement command: 7 header bytes (report id, command index, command time) and 30
        /// hardware configuration bytes
        /// </summary>
        public const int MeasurementQueueSize = 37;

        /// <summary>
        /// report id of a measurement command, the command code that makes the device deliver data
        /// </summary>
        public const byte Bsp1ReportIndex = 0x03;

        /// <summary>
        /// shortest and longest measurement command, in samples
        /// </summary>
        public const uint MinCommandTime = 10;
        public const uint MaxCommandTime = ushort.MaxValue;

        /// <summary>
        /// the calibration is a file; length the flash data check would look at
        /// </summary>
        public const int CalibrationBufferSize = 0x400;

        /// <summary>
        /// lowest firmware version a remote Bode 500 may run without an upgrade
        /// </summary>
        public static readonly Version MinimalBode500FirmwareVersion = new(1, 0);

        /// <summary>
        /// file holding the serial number of the board
        /// </summary>
        public static readonly string BoardSerialNumberFile = Path.Combine(CommonBodeDefinitions.PathToVariablesFolder, "boardserialnumber");

        /// <summary>
        /// board serial number of a board that has none written yet ("-" as in DeviceInformation)
        /// </summary>
        public const string InitializationBoardSerialNumber = "-";

        /// <summary>
        /// the first analyzer suite version that handles the Bode 500 configuration with offset correction
        /// </summary>
        public static readonly Version MinimalBASVersion = new(3, 53, 3376);
        #endregion

        #region LOG VIEWER

        /// <summary>
        /// name under which the log viewer lists the system log
        /// </summary>
        public static readonly string SystemLogFileNameLogViewer = "System log";

        /// <summary>
        /// name under which the log viewer lists the system error log
        /// </summary>
        public static readonly string SystemErrorLogFileNameLogViewer = "System errors";

        /// <summary>
        /// name under which the log viewer lists the board init log
        /// </summary>
        public static readonly string BoardInitResultsFileNameLogViewerPart1 = "Board init";

        /// <summary>
        /// name under which the log viewer lists the board init log of the startup
        /// </summary>
        public static readonly string BoardInitResultsFileNameLogViewerPart2 = "Board init (startup)";

        /// <summary>
        /// name under which the log viewer lists the log of remote measurements
        /// </summary>
        public static readonly string RemoteMeasurementFileNameLogViewer = "Remote measurement";

        /// <summary>
        /// name under which the log viewer lists the log backup log
        /// </summary>
        public static readonly string LogBackupFileNameLogViewer = "Log backup";

        /// <summary>
        /// name under which the log viewer lists the management host log
        /// </summary>
        public static readonly string ManagementHostFileNameLogViewer = "Management host";

        /// <summary>
        /// name under which the log viewer lists the process watcher log
        /// </summary>
        public static readonly string ProcessWatcherFileNameLogViewer = "Process watcher";

        /// <summary>
        /// name under which the log viewer lists the system configuration log
        /// </summary>
        public static readonly string SystemConfigurationFileNameLogViewer = "System configuration";

        /// <summary>
        /// name under which the log viewer lists the web interface log
        /// </summary>
        public static readonly string WebInterfaceFileNameLogViewer = "Web interface";

        /// <summary>
        /// name under which the log viewer lists the log of local measurements
        /// </summary>
        public static readonly string LocalMeasurementFileNameLogViewer = "Local measurement";

        /// <summary>
        /// name under which the log viewer lists the update watcher log
        /// </summary>
        public static readonly string UpdateWatcherFileNameLogViewer = "Update watcher";

        /// <summary>
        /// intermediate frequency of the receivers in Hz, as the device calibration sets it
        /// </summary>
        public static readonly double IntermediateFrequency = 80_000;

        /// <summary>
        /// default delay in ms after a signal path switch before measuring (the shortest delay a
        /// command definition raises a changed path to)
        /// </summary>
        public static readonly double PathSwitchSettlingTime = 1;

        #endregion
    }
}
