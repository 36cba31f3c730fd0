using System.Runtime.InteropServices;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.Helper.Network;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.SystemConfiguration.Settings;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;
using FileAccess = SolbeLor.Embedded.Helper.FileAccess;
using ServiceDiscovery = SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;
using DeviceInformation = SolbeLor.Embedded.Helper.DeviceInformation;

namespace SolbeLor.Embedded.SystemConfiguration;

public static class Program
{
    private static readonly GlobalSystemEvent<ConfigurationBlocks> LoadSettingsEvent = new(CommonBodeDefinitions.WebInterfaceLoadSettingsEventId);

    private static readonly GlobalSystemEvent<Ipv4Settings> SendIpv4Eth0NetworkSettingsEvent =
        new(CommonBodeDefinitions.WebInterfaceActualIpv4Eth0NetworkSettingsEventId);

    private static readonly GlobalSystemEvent<Ipv6Settings> SendIpv6Eth0NetworkSettingsEvent =
        new(CommonBodeDefinitions.WebInterfaceActualIpv6Eth0NetworkSettingsEventId);

    private static readonly GlobalSystemEvent<Ipv4Settings> SendIpv4Usb0NetworkSettingsEvent =
        new(CommonBodeDefinitions.WebInterfaceActualIpv4Usb0NetworkSettingsEventId);

    private static readonly GlobalSystemEvent<Ipv6Settings> SendIpv6Usb0NetworkSettingsEvent =
        new(CommonBodeDefinitions.WebInterfaceActualIpv6Usb0NetworkSettingsEventId);

    private static readonly GlobalSystemEvent<DeviceStatusChangedEventArgs> DeviceStatusChangedEvent = new(CommonBodeDefinitions.DeviceStatusChangedEventId);

    /// <summary>
    /// Holds the last known settings. A factory reset compares the new settings against this to
    /// pick the blocks to write. Set at startup and refreshed on every reset.
    /// </summary>
    private static SolbeLor.Embedded.Helper.Configuration.Models.Settings CompareSettings { get; set; } = new();

    public static async Task Main(string[] args)
    {
        Logging.SetupLogger(CommonBodeDefinitions.SystemConfigurationLogFileName);

        var systemLogSettings = new GlobalSystemEvent<LogSettings>(CommonBodeDefinitions.SystemLogSettingsChangedEventId);
        systemLogSettings.Raised += (_, settings) =>
        {
            Logging.UpdateLoggerSettings(settings, CommonBodeDefinitions.SystemConfigurationLogFileName);
        };

        // To start this module, we write the complete configuration from the XML file to the device in order to
        // to bring the device into the configuration that is really set.
        WriteConfigToDevice(ConfigurationBlocks.All, false);
        // Runs after the full startup write. An empty device name in the stored settings gets
        // filled from the hostname.
        UpdateDeviceNameInSettings();

        var webInterfaceResetDeviceEvent = new GlobalSystemEvent(CommonBodeDefinitions.WebInterfaceRebootDeviceResetEventId);
        webInterfaceResetDeviceEvent.Raised += (_, _) => ExecuteRebootAsRoot();

        var webInterfaceResetToFactoryDefaultEvent = new GlobalSystemEvent(CommonBodeDefinitions.WebInterfaceResetToFactoryDefaultEventId);
        webInterfaceResetToFactoryDefaultEvent.Raised += (_, _) => ExecuteResetToFactoryDefault();

        var webInterfaceSaveSettingsEvent = new GlobalSystemEvent<ConfigurationBlocks>(CommonBodeDefinitions.WebInterfaceSaveSettingsEventId);
        // Blocks from the web interface use the default readBackAndSaveInFile = true, so they are
        // read back and published.
        webInterfaceSaveSettingsEvent.Raised += (_, blocks) => WriteConfigToDevice(blocks);

        var webInterfaceClearLogFileEvent = new GlobalSystemEvent<string>(CommonBodeDefinitions.WebInterfaceClearLogFileEventId);
        webInterfaceClearLogFileEvent.Raised += (_, fileName) => LoggerSettings.Clear(fileName);

        var webInterfaceSaveDateTimeEvent = new GlobalSystemEvent<DateTime>(CommonBodeDefinitions.WebInterfaceSaveDateTimeEventId);
        webInterfaceSaveDateTimeEvent.Raised += (_, date) => ChangeDateAndTimeAsRoot(date);

        var getNetworkInterfaceDataEvent = new GlobalSystemEvent<NetworkInterface>(CommonBodeDefinitions.GetNetworkInterfaceDataEventId);
        getNetworkInterfaceDataEvent.Raised += (_, networkInterface) => SendNetworkDataForInterface(networkInterface);

        var updateUserDataPermissionEvent = new GlobalSystemEvent(CommonBodeDefinitions.UpdatePermissionOfUserDataEventId);
        updateUserDataPermissionEvent.Raised += (_, _) => UpdatePermissionOfUserDataFiles();

        // For SettingChangedEvents, we need to know the actual configurations, thus read from module
        // "freshly" and compare them afterwards
        CompareSettings = SettingsContainer.Deserialize();
        FileAccess.SetUserRightsForFilesAndFolders();

        Log.Write(() => string.Format(LogMessages.SysConfig_UpAndRunning_, "SystemConfiguration"), Modules.Configuration, LogLevel.Info);

        // The status is moved to SystemConfiguration only when the device reports SoftwareUpdate.
        var status = await ServiceDiscovery.DeviceInfo.GetActualDeviceStatus().ConfigureAwait(false);
        if (status == DeviceStatus.SoftwareUpdate)
        {
            DeviceStatusChangedEvent.Raise(new DeviceStatusChangedEventArgs
            {
                SerialNumber = DeviceInformation.GetSerialNumber(),
                DeviceStatus = DeviceStatus.SystemConfiguration
            });
        }

        // Need to wait for SIGTERM from the ungraceful shutdown of Supervisor
        using var appRunning = new ManualResetEvent(false);

        // Setting Cancel to true stops the runtime's default termination. Main then returns
        // through appRunning, and the using declarations dispose the registration and the wait
        // handle.
        using var signalRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, (PosixSignalContext c) =>
        {
            Log.Write(() => "SIGTERM -> exit", Modules.Generic, LogLevel.Info);
            c.Cancel = true;
            appRunning.Set();
        });
        // Blocks the main thread. From here on, all work happens in the event handlers registered
        // above.
        appRunning.WaitOne();
    }

    private static void ExecuteRebootAsRoot()
    {
        RebootDevice.Execute();
    }

    private static void ChangeDateAndTimeAsRoot(DateTime date)
    {
        DateAndTime.SetDateTime(date);
    }

    /// <summary>
    /// Writes the file network.xml default.xml to the flash file system and sets them as settings
    /// </summary>
    private static void ExecuteResetToFactoryDefault()
    {
        // Reset to factory default settings
        SettingsFactoryReset.Execute();

        // Wait to finish the copy process and to write the settings to modules
        Thread.Sleep(CommonBodeDefinitions.WaitingTimeWebInterfaceAfterFactoryReset);
        SettingsContainer.Deserialize(true);
        // WriteConfigToDevice does not write AllAfterReset as is. It replaces it with only the
        // blocks that differ from CompareSettings.
        WriteConfigToDevice(ConfigurationBlocks.AllAfterReset);

        // Wait for finish writing default settings
        Thread.Sleep(CommonBodeDefinitions.WaitingTimeWebInterfaceAfterFactoryReset);

        // Set LoadSettingsEventMessage - to inform SCPI Runner to load the settings again
        LoadSettingsEvent.Raise(ConfigurationBlocks.AllAfterReset);
    }

    /// <summary>
    /// Read-back, the events and the certificate removal happen only when readBackAndSaveInFile is
    /// true and the write succeeds. The startup call passes false, so none of this runs at startup.
    /// </summary>
    private static void WriteConfigToDevice(ConfigurationBlocks blocks = default, bool readBackAndSaveInFile = true)
    {
        if (blocks == ConfigurationBlocks.AllAfterReset)
        {
            // Must run before CompareSettings is replaced. Comparing against the already replaced
            // settings would report no changes.
            blocks = ConfigurationCompare.WhichBlockHasChanged(CompareSettings);
            CompareSettings = SettingsContainer.Deserialize();
        }

        Log.Write(() => string.Format(LogMessages.LogInfo_ConfigurationHasChanged, blocks),
            Modules.Configuration, LogLevel.Info);
        // Holds the result of the write. When it is false, the read-back and every event below are
        // skipped.
        var readSuccessful = ConfigurationBlocksWorker.WriteSelected(blocks);

        // if the write was successful, re-read the settings and save these values also in the XML file
        if (readBackAndSaveInFile && readSuccessful)
        {
            // Wait before syncing configuration after network settings has been changed 
            // to be sure that the network settings are really set and read in next step
            Thread.Sleep(CommonBodeDefinitions.WaitingTimeNetworkSettingsChangedConfigSync);
            // Reads back exactly the blocks that were written. The network events below are always
            // sent for both Eth0 and Usb0, whatever blocks were selected.
            ConfigurationBlocksWorker.ReadSelected(blocks);

            // Set LoadSettingsEventMessage - to inform SCPI Runner and Web Interface to load the settings again
            LoadSettingsEvent.Raise(blocks);

            // Send changed network settings as web interface event
            SendIpv4Eth0NetworkSettingsEvent.Raise(NetworkSettings.ReadIpv4(NetworkInterface.Eth0));
            SendIpv6Eth0NetworkSettingsEvent.Raise(NetworkSettings.ReadIpv6(NetworkInterface.Eth0));
            SendIpv4Usb0NetworkSettingsEvent.Raise(NetworkSettings.ReadIpv4(NetworkInterface.Usb0));
            SendIpv6Usb0NetworkSettingsEvent.Raise(NetworkSettings.ReadIpv6(NetworkInterface.Usb0));

            // Certificate & Private Key can't be deleted and recreated, so stop webinterface and delete certificate file
            File.Delete(CommonBodeDefinitions.CertificateWebUiFile);
        }
    }

    /// <summary>
    /// Fills the device name only when it is null or empty. An existing name is never overwritten,
    /// and the settings file is written only in that case.
    /// </summary>
    private static void UpdateDeviceNameInSettings()
    {
        // If settings has an empty hostname, the current device name is set as hostname and saved into the configuration settings XML
        var setting = SettingsContainer.Deserialize();
        if (string.IsNullOrEmpty(setting.SystemSettingsConfiguration.DeviceName))
        {
            setting.SystemSettingsConfiguration.DeviceName = DeviceInformation.GetHostname();
            SettingsContainer.Serialize(setting);

            Log.Write(() => string.Format(LogMessages.LogInfo_SyncHostname, setting.SystemSettingsConfiguration.DeviceName),
                Modules.Configuration, LogLevel.Info);
        }
    }

    /// <summary>
    /// Any interface other than Eth0 or Usb0 matches no case, and nothing is published.
    /// </summary>
    private static void SendNetworkDataForInterface(NetworkInterface networkInterface)
    {
        switch (networkInterface)
        {
            case NetworkInterface.Eth0:
                SendIpv4Eth0NetworkSettingsEvent.Raise(NetworkSettings.ReadIpv4(NetworkInterface.Eth0));
                SendIpv6Eth0NetworkSettingsEvent.Raise(NetworkSettings.ReadIpv6(NetworkInterface.Eth0));
                break;

            case NetworkInterface.Usb0:
                SendIpv4Usb0NetworkSettingsEvent.Raise(NetworkSettings.ReadIpv4(NetworkInterface.Usb0));
                SendIpv6Usb0NetworkSettingsEvent.Raise(NetworkSettings.ReadIpv6(NetworkInterface.Usb0));
                break;
        }
    }

    /// <summary>
    /// Set the correct user rights for the user calibration files as SCPI Runner is running as USER.
    /// </summary>
    private static void UpdatePermissionOfUserDataFiles()
    {
        FileAccess.SetUserRightsForUserDataFiles(CommonBodeDefinitions.PathToSharedUserCalibration);
    }
}
