namespace SolbeLor.Embedded.Helper.Configuration;

using System.IO;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Properties;
using SolbeLor.Tools.Common.Logging;

/// <summary>
/// This class is responsible for resetting the configuration to default values and deletion of the data partition 
/// </summary>
public static class SettingsFactoryReset
{
	/// <summary>
	/// Executes factory reset logic: resets the hostname, deletes the config file and formats the data partition.
	/// </summary>
	public static void Execute()
	{
		Log.Write(() => Resources.LogMessageFactoryReset, "Configuration", LogLevel.Info);
		// The hostname is reset first, then the settings are deleted; File.Delete does nothing if
		// the file is missing, and the next load then writes defaults.
		SolbeLor.Embedded.Helper.DeviceInformation.ResetHostname();
		System.IO.File.Delete(CommonBodeDefinitions.DeviceSettingsFile);
		FormatDataPartition.Execute();
	}
}
