/*
 * Applies or refreshes selected parts of the stored device configuration, as chosen by
 * ConfigurationBlocks flags. Both methods start from a fresh copy loaded through
 * SettingsContainer.Deserialize. WriteSelected pushes the chosen blocks to the system through
 * SystemSettings, NetworkSettings, LoggerSettings and global events. ReadSelected pulls current
 * system values back into the copy and serializes it again.
 */
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Tools.Common.Events;

namespace SolbeLor.Embedded.SystemConfiguration.Settings;

internal static class ConfigurationBlocksWorker
{
    /// <summary>
    /// Applies the values of all selected configuration blocks to the system
    /// </summary>
    /// <param name="blocksToWrite">The configuration blocks to write back to the system</param>
    /// <returns>TRUE if the system was configured with a valid network settings (ipv4 or ipv6 dhcpv6/ipv6 ra)</returns>
    internal static bool WriteSelected(ConfigurationBlocks blocksToWrite)
    {
        var configCopy = SettingsContainer.Deserialize(false);

        var isValidNetworkConfig = false;

        // Every branch except the SCPI runner one also tests BlockAllBlocks next to its specific
        // flag.
        if (blocksToWrite.HasFlag(ConfigurationBlocks.BlockEthSystem) || blocksToWrite.HasFlag(ConfigurationBlocks.BlockAllBlocks))
        {
            SystemSettings.Write(configCopy.SystemSettingsConfiguration);
            isValidNetworkConfig = true;
        }

        if (blocksToWrite.HasFlag(ConfigurationBlocks.BlockUsbInterface) || blocksToWrite.HasFlag(ConfigurationBlocks.BlockUsb0Ipv4) ||
            blocksToWrite.HasFlag(ConfigurationBlocks.BlockUsb0Ipv6) || blocksToWrite.HasFlag(ConfigurationBlocks.BlockAllBlocks))
        {
            NetworkSettings.WriteInterfaceSettings(configCopy.UsbConfiguration, Helper.Network.NetworkInterface.Usb);
            // Operator precedence reads this as Dhcp || (not Static && not Disabled). For example,
            // IPv4 Static with IPv6 Static gives false, while IPv4 Static with any other IPv6 mode
            // gives true. Each network branch overwrites the flag, so the return value reflects
            // the last block written. The Ethernet result replaces the USB one, and both replace
            // the true set by the system block.
            isValidNetworkConfig = configCopy.UsbConfiguration.Ipv4Settings.Mode.Equals(InterfaceModeIpv4.Dhcp) ||
                                   !configCopy.UsbConfiguration.Ipv6Settings.Mode.Equals(InterfaceModeIpv6.Static) &&
                                   !configCopy.UsbConfiguration.Ipv6Settings.Mode.Equals(InterfaceModeIpv6.Disabled);
        }

        // The LED block takes no values from the copy; it only signals that LED settings changed.
        if (blocksToWrite.HasFlag(ConfigurationBlocks.BlockLedSettings) || blocksToWrite.HasFlag(ConfigurationBlocks.BlockAllBlocks))
        {
            // Rf and overload led settings
            SystemEventHelper.ChangeLedSettings();

        }

        if (blocksToWrite.HasFlag(ConfigurationBlocks.BlockLogSettings) || blocksToWrite.HasFlag(ConfigurationBlocks.BlockAllBlocks))
            LoggerSettings.Write(configCopy.LogConfiguration);

        if (blocksToWrite.HasFlag(ConfigurationBlocks.BlockScpiRunnerSettings))
        {
            // Only Disabled and AdvertisementAndService trigger anything, and any other AutoStart
            // value leaves the SCPI runner alone. Each case raises a global event carrying the
            // process name.
            if (configCopy.ScpiRunnerSettings.AutoStart == ScpiAutoStart.Disabled)
            {
                var processWatcherStopServiceEvent = new GlobalSystemEvent<string>(CommonBodeDefinitions.ProcessWatcherStopServiceEventId);
                processWatcherStopServiceEvent.Raise(Bode500ProcessNames.ScpiRunner);

            }
            if (configCopy.ScpiRunnerSettings.AutoStart == ScpiAutoStart.AdvertisementAndService)
            {
                var processWatcherStartServiceEvent = new GlobalSystemEvent<string>(CommonBodeDefinitions.ProcessWatcherStartServiceEventId);
                processWatcherStartServiceEvent.Raise(Bode500ProcessNames.ScpiRunner);
            }
        }

        if (blocksToWrite.HasFlag(ConfigurationBlocks.BlockEthernetInterface) || blocksToWrite.HasFlag(ConfigurationBlocks.BlockEthernet0Ipv4) ||
            blocksToWrite.HasFlag(ConfigurationBlocks.BlockEthernet0Ipv6) || blocksToWrite.HasFlag(ConfigurationBlocks.BlockAllBlocks))
        {
            NetworkSettings.WriteInterfaceSettings(configCopy.EthernetConfiguration, Helper.Network.NetworkInterface.Ethernet);
            isValidNetworkConfig = configCopy.EthernetConfiguration.Ipv4Settings.Mode.Equals(InterfaceModeIpv4.Dhcp) ||
                                   !configCopy.EthernetConfiguration.Ipv6Settings.Mode.Equals(InterfaceModeIpv6.Static) &&
                                   !configCopy.EthernetConfiguration.Ipv6Settings.Mode.Equals(InterfaceModeIpv6.Disabled);
        }
        return isValidNetworkConfig;
    }

    /// <summary>
    /// Refreshes all selected configuration blocks with latest system values
    /// </summary>
    internal static void ReadSelected(ConfigurationBlocks blocksToRead)
    {
        var configCopy = SettingsContainer.Deserialize(false);

        // HasFlag with a combined mask is true only when every bit of the mask is set. This test
        // therefore needs all blocks apart from the LED bits, not just any one of them.
        if (blocksToRead.HasFlag(ConfigurationBlocks.BlockEthSystem) ||
            blocksToRead.HasFlag(ConfigurationBlocks.BlockAllBlocks & ~ConfigurationBlocks.BlockLedSettings))
        {
            var systemConfigDescription = configCopy.SystemSettingsConfiguration.Description;
            var systemConfig = SystemSettings.Read(systemConfigDescription);

            // Only the system settings block is refreshed, and the stored description is handed to
            // Read and carried into the new object.
            configCopy.SystemSettingsConfiguration = systemConfig;
        }

        // The copy is serialized back even when no branch ran.
        SettingsContainer.Serialize(configCopy, false);
    }
}
