/*
 * Works out which configuration blocks differ between a given settings snapshot and the settings
 * freshly read through SettingsContainer. WhichBlockHasChanged checks six blocks in turn and
 * passes each pair to CompareXml. CompareXml serializes both objects to XML with a serializer
 * cached per type and compares the two texts. Each block that differs adds its ConfigurationBlocks
 * flag to the result and writes a debug log line. The serializer cache is static, shared state
 * that lives for the whole process.
 */
using System.Collections.Concurrent;
using System.Xml.Serialization;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.SystemConfiguration;

/// <summary>
/// Own class to compare the configuration settings.
/// Each configuration block with its data (from the settings class)
/// is converted into XML and then compared. Thus, if an object property
/// is changed, this is also checked for the configuration block.
/// In a normal IEqualComparer, this has to be tested afterwards.
/// </summary>
internal static class ConfigurationCompare
{
    /// <summary>
    /// Holds one XmlSerializer per runtime type, so each serializer is built once and reused on
    /// later calls; the concurrent dictionary allows calls from several threads.
    /// </summary>
    internal static ConcurrentDictionary<Type, XmlSerializer> SerializerCache { get; set; } = new();

    internal static ConfigurationBlocks WhichBlockHasChanged(SolbeLor.Embedded.Helper.Configuration.Models.Settings compareSettings)
    {
        SettingsContainer.Deserialize();
        var currentSettings = SettingsContainer.Deserialize();
        // The result starts with no flags, so if no block differs the default value is returned.
        var blocksToChange = default(ConfigurationBlocks);

        if (!CompareXml(compareSettings.SystemSettingsConfiguration, currentSettings.SystemSettingsConfiguration))
        {
            blocksToChange |= ConfigurationBlocks.SystemSettings;
            Log.Write(() => string.Format(LogMessages.Log_BlockChanged, ConfigurationBlocks.SystemSettings), Modules.Configuration, LogLevel.Debug);
        }

        if (!CompareXml(compareSettings.LedConfiguration, currentSettings.LedConfiguration))
        {
            blocksToChange |= ConfigurationBlocks.Led;
            Log.Write(() => string.Format(LogMessages.Log_BlockChanged, ConfigurationBlocks.Led), Modules.Configuration, LogLevel.Debug);
        }

        if (!CompareXml(compareSettings.EthernetConfiguration, currentSettings.EthernetConfiguration))
        {
            blocksToChange |= ConfigurationBlocks.EthConfigSettings;
            Log.Write(() => string.Format(LogMessages.Log_BlockChanged, ConfigurationBlocks.EthConfigSettings), Modules.Configuration, LogLevel.Debug);
        }

        if (!CompareXml(compareSettings.UsbConfiguration, currentSettings.UsbConfiguration))
        {
            blocksToChange |= ConfigurationBlocks.UsbConfigSettings;
            Log.Write(() => string.Format(LogMessages.Log_BlockChanged, ConfigurationBlocks.UsbConfigSettings), Modules.Configuration, LogLevel.Debug);
        }

        if (!CompareXml(compareSettings.LogConfiguration, currentSettings.LogConfiguration))
        {
            blocksToChange |= ConfigurationBlocks.LogSettings;
            Log.Write(() => string.Format(LogMessages.Log_BlockChanged, ConfigurationBlocks.LogSettings), Modules.Configuration, LogLevel.Debug);
        }

        if (!CompareXml(compareSettings.ScpiRunnerSettings, currentSettings.ScpiRunnerSettings))
        {
            blocksToChange |= ConfigurationBlocks.ScpiRunner;
            Log.Write(() => string.Format(LogMessages.Log_BlockChanged, ConfigurationBlocks.ScpiRunner), Modules.Configuration, LogLevel.Debug);

            var actual = compareSettings.ScpiRunnerSettings;
            var changed = currentSettings.ScpiRunnerSettings;
            // AutoStart is only checked after the SCPI runner block already differs, so
            // ScpiRunnerAutoStart is always set together with ScpiRunner, never on its own.
            if (actual.AutoStart != changed.AutoStart)
            {
                blocksToChange |= ConfigurationBlocks.ScpiRunnerAutoStart;
            }
        }

        // The combined flags are logged once, for example Led together with LogSettings when
        // exactly those two blocks differ.
        Log.Write(() => string.Format(LogMessages.Log_BlocksChanged, blocksToChange), Modules.Configuration, LogLevel.Info);
        return blocksToChange;
    }

    private static bool CompareXml(object current, object compare)
    {
        try
        {
            // Objects of different runtime types count as different without being serialized. A
            // null argument throws here, and the catch below then reports the block as changed.
            if (current.GetType() != compare.GetType())
            {
                return false;
            }

            // If another thread adds the same type between this check and TryAdd, TryAdd returns
            // false and the indexer below reads the stored serializer.
            if (!SerializerCache.ContainsKey(current.GetType()))
            {
                SerializerCache.TryAdd(current.GetType(), new XmlSerializer(current.GetType()));
            }

            var serializer = SerializerCache[current.GetType()];

            using var currentStringWriter = new StringWriter();
            using var compareStringWriter = new StringWriter();
            serializer.Serialize(compareStringWriter, compare);
            serializer.Serialize(currentStringWriter, current);

            // This is a plain string comparison of the whole XML, so any difference in any
            // property, including nested objects, marks the block as changed.
            return compareStringWriter.ToString().Equals(currentStringWriter.ToString());
        }
        catch (Exception ex)
        {
            // Any serialization failure is logged and counted as a difference.
            Log.Write(() => "ERROR:" + ex.Message, Modules.Configuration, LogLevel.Error);
            return false;
        }
    }
}
