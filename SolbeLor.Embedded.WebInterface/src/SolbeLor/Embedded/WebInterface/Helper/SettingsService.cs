using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Models;

namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// The settings of the device as the web interface edits them. There is one copy for the whole
/// process, read from the settings file when it is first used, so every page, the backup API and
/// the reload on WEBINTERFACE_LOAD_SETTINGS see the same values.
/// </summary>
public class SettingsService
{
    private static readonly object SyncRoot = new();
    private static Settings? settings;

    /// <summary>
    /// The current settings, changed by the pages and written by <see cref="SaveSettingsToFile"/>.
    /// </summary>
    public Settings CurrentSettings
    {
        get
        {
            lock (SyncRoot)
            {
                return settings ??= SettingsContainer.Deserialize();
            }
        }
    }

    /// <summary>
    /// Replaces the current settings by those of the settings file.
    /// </summary>
    public void LoadSettingsFromFile()
    {
        lock (SyncRoot)
        {
            settings = SettingsContainer.Deserialize();
        }
    }

    /// <summary>
    /// Writes the current settings to the settings file.
    /// </summary>
    public void SaveSettingsToFile() => SettingsContainer.Serialize(CurrentSettings);

    /// <summary>
    /// Writes the current settings to the settings file and copies it into the temp folder.
    /// </summary>
    /// <returns>The path of the copy.</returns>
    public string SaveSettingsToTempFile() => SettingsContainer.SerializeToTempFile(CurrentSettings);

    /// <summary>
    /// Deletes the copy in the temp folder, if there is one.
    /// </summary>
    public void DeleteTempSettingsFile() => SettingsContainer.DeleteTempFile();
}
