using SolbeLor.BaseCommon;
using SolbeLor.Embedded.BoardHelper;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Common;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Tools.Common.Logging;
using Properties = SolbeLor.Embedded.Helper.Properties;
using FileAccess = SolbeLor.Embedded.Helper.FileAccess;

namespace SolbeLor.Embedded.BoardInit;

/// <summary>
/// The serial number save and check part for program start.
/// </summary>
internal static class SerialNumber
{
    /// <summary>
    /// The serial number handling for program start.
    /// </summary>
    /// <returns>0 if OK, -1 if the serial had to be rewritten (reboot required), -2 if no serial is configured.</returns>
    internal static int Init()
    {
        Log.Write(() => Properties.Resources.SerialInit_Header);

        // Read the serial from the TPM.
        var tpm = new TpmBode500();
        var serialTpm = tpm.ReadSerial();
        // The TPM handle is released before any file or settings work, so the chip is not held
        // open while the slower steps below run.
        tpm.Dispose();

        // When the serial doesn't exist the initialization value is used.
        if (string.IsNullOrEmpty(serialTpm))
        {
            Log.Write(() => Properties.Resources.SerialNumber_NoSerialInTpm, LogLevel.Error);
            // On an empty TPM serial the initialization value is still written to the file, so the
            // file never keeps a stale serial; settings are left untouched in this path.
            serialTpm = CommonBode500Definitions.InitializationSerialNumber;
            FileAccess.WriteSerial(serialTpm);

            return -2; // Not configured!
        }

        // Read the serial from the systems data
        var serialFile = FileAccess.ReadSerial();

        Log.Write(() => string.Format(Properties.Resources.SerialNumber_TpmAndFile, serialTpm, serialFile));

        // When the serial number in the TPM and in the file are not the same the system should restart.
        if (string.CompareOrdinal(serialFile, serialTpm) != 0)
        {
            Log.Write(() => string.Format(Properties.Resources.SerialCheck_Different, serialTpm, serialFile), LogLevel.Error);

            // If folder "variables" doesn't exist, create it
            if (!File.Exists(CommonBodeDefinitions.PathToVariablesFolder))
                Directory.CreateDirectory(CommonBodeDefinitions.PathToVariablesFolder);

            // When the serial number in the TPM and in the file are not the same the new serial will be saved into the file.
            FileAccess.WriteSerial(serialTpm);

            // The settings are not aligned on this path; that happens on the next start, once the
            // file matches the TPM.
            Log.Write(() => Properties.Resources.SerialCheck_Reboot, LogLevel.Error);
            return -1;
        }
        else
        {
            // Check that the serial in settings is the same as the one in TPM
            Settings deserializedSettings = SettingsContainer.Deserialize(false);
            // Settings are only rewritten when they differ, so a normal start leaves the settings
            // file untouched.
            if (deserializedSettings.SystemSettingsConfiguration.SerialNumber != serialTpm)
            {
                // Set serial number in settings to serial number from TPM
                deserializedSettings.SystemSettingsConfiguration.SerialNumber = serialTpm;
                SettingsContainer.Serialize(deserializedSettings, false);
            }
        }

        return 0;
    }
}
