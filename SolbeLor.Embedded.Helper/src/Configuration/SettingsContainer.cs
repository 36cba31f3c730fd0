namespace SolbeLor.Embedded.Helper.Configuration;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Serialization;
using Enumerations;
using Mono.Unix;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.XmlConversionValidation;
using SolbeLor.Embedded.XmlConversionValidation.Helper;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

/// <summary>
/// Serialization and deserialization of the settings by and to XML
/// </summary>
public static class SettingsContainer
{
	/// <summary>
	/// Serializes a Settings object to an XML file.
	/// This method writes the serialized Settings object to the device settings file. 
	/// </summary>
	/// <param name="modal">The modal settings object to serialize</param>
	/// <param name="setFileRights">Defines if the finale file rights will be set after the serialization is executed. Normally this should only be used after the first time creation of the file.</param>
	public static void Serialize(Settings modal, bool setFileRights = false)
	{
		// The stamp is written into the object passed in, so the caller's instance is changed too.
		modal.CreationDate = DateAndTime.FormattedSystemDate;
		modal.CreationTime = DateAndTime.FormattedSystemTime;
		XmlSerializer serializer = new XmlSerializer(typeof(Settings));
		XmlWriterSettings writerSettings = new XmlWriterSettings
		{
			Indent = true
		};

		using (XmlWriter writer =
			XmlWriter.Create(CommonBodeDefinitions.DeviceSettingsFile, writerSettings))
		{
			serializer.Serialize(writer, modal);
			// Rights and owner are set while the writer is still open, so the file already exists;
			// on Windows they are skipped.
			if (setFileRights && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				FileAccessPermissions ownerRights = FileAccessPermissions.UserRead |
				                                    FileAccessPermissions.UserWrite |
				                                    FileAccessPermissions.GroupRead |
				                                    FileAccessPermissions.GroupWrite |
				                                    FileAccessPermissions.OtherRead; // -rw-rw-r--
				// Owner and group read/write, others read only; the owner then becomes root in the
				// system group.
				FileHelper.SetUnixFileRights(CommonBodeDefinitions.DeviceSettingsFile, ownerRights);
				UnixFileHelper.ChangeUnixFileOwner(CommonBodeDefinitions.DeviceSettingsFile, LinuxUser.Root, LinuxGroup.System);
			}

			Log.Write(() => string.Format(Configuration.ActionSuccess, "Serialize", "Configuration", LogLevel.Debug, nameof(SettingsContainer)), "Generic",
				LogLevel.Info, null);
		}
	}

	/// <summary>
	/// Writes default settings over the device settings file without touching its rights.
	/// </summary>
	public static void Serialize()
	{
		Serialize(new Settings());
	}

	/// <summary>
	/// Serializes the settings into a file in the temp folder (for the export)
	/// </summary>
	/// <param name="modal">The settings object to serialize</param>
	/// <returns>The path of the temp file</returns>
	public static string SerializeToTempFile(Settings modal)
	{
		// Written straight to the temp file: the device settings file keeps what was applied.
		string sourceFile = Path.Combine(Path.GetTempPath(), CommonBodeDefinitions.DeviceSettingsFileName);
		using (XmlWriter writer = XmlWriter.Create(sourceFile, new XmlWriterSettings { Indent = true }))
			new XmlSerializer(typeof(Settings)).Serialize(writer, modal);
		return sourceFile;
	}

	public static void DeleteTempFile()
	{
		string sourceFile = Path.Combine(Path.GetTempPath(), CommonBodeDefinitions.DeviceSettingsFileName);
		if (System.IO.File.Exists(sourceFile))
			System.IO.File.Delete(sourceFile);
	}


	/// <summary>
	/// Deserializes the device settings from an XML file and returns a Settings object
	/// </summary>
	public static Settings Deserialize(bool convertAndValidateXml = false)
	{
		return (XmlSettingsFileToObject(CommonBodeDefinitions.DeviceSettingsFile, convertAndValidateXml));
	}

	public static string ReadXmlSettingsFileAsText()
	{
		// A missing file is logged and replaced by default settings before reading, so this always
		// returns text.
		if (!System.IO.File.Exists(CommonBodeDefinitions.DeviceSettingsFile))
		{
			Log.Write(() => new InvalidOperationException(ErrorHandling.SettingsFileMissing).Message, "Configuration",
				LogLevel.Error, "SettingsContainer");
			Serialize();
		}

		using (System.IO.StreamReader reader = new System.IO.StreamReader(CommonBodeDefinitions.DeviceSettingsFile))
		{
			Log.Write(() => string.Format(Configuration.ActionSuccess, "ReadXmlSettingsFileAsText", "Configuration", LogLevel.Debug, nameof(SettingsContainer)), "Generic",
				LogLevel.Info, null);
			return (reader.ReadToEnd());
		}
	}

	/// <summary>
	/// Deserializes an XML file into a Settings object.
	/// This method reads the XML file located at the specified FilePath and deserializes it into a Settings object.
	/// If the file does not exist, the method creates a new Settings object, logs an error, saves and returns it.
	/// </summary>
	/// <returns>Returns the deserialized Settings object or a new Settings object if the file does not exist.</returns>
	private static Settings XmlSettingsFileToObject(string filename, bool convertAndValidateXml = false)
	{
		// Only this first-creation path sets file rights and owner on the new file.
		if (!System.IO.File.Exists(filename))
		{
			InvalidOperationException exp = new InvalidOperationException(ErrorHandling.SettingsFileMissing);
			Log.Write(() => exp.Message, "Configuration", LogLevel.Error, nameof(SettingsContainer));
			Settings settings = new Settings();
			Serialize(settings, true);
			return (settings);
		}

		string xmlContent = System.IO.File.ReadAllText(filename);
		// An empty read is retried once before falling back to defaults, which overwrite the empty
		// file.
		if (string.IsNullOrEmpty(xmlContent))
		{
			Log.Write(() => LogMessages.SettingsContainerErrorRead2ndTime, "Configuration", LogLevel.Error);
			xmlContent = System.IO.File.ReadAllText(filename);
			if (string.IsNullOrEmpty(xmlContent))
			{
				Log.Write(() => LogMessages.SettingsContainerErrorReadSettingsCreateDefault, "Configuration", LogLevel.Error);
				Settings settingsDefault = new Settings();
				Serialize(settingsDefault);
				return (settingsDefault);
			}
		}

		if (convertAndValidateXml)
		{
			// The version is read from the raw text before conversion, and the converter gets
			// both.
			bool xmlConverted = false;
			(xmlContent, xmlConverted) =
				SettingsConverter.Convert(xmlContent, XmlConversionHelper.GetXmlSettingsVersion(xmlContent));

			if (xmlConverted)
			{
				// A converted but empty result means conversion failed; defaults are saved in
				// place of the old file.
				if (string.IsNullOrEmpty(xmlContent))
				{
					Log.Write(() => LogMessages.SettingsContainerErrorConvertSettingsCreateDefault, "Configuration",
						LogLevel.Error, nameof(SettingsContainer));
					Settings settingsDefault = new Settings();
					Serialize(settingsDefault);
					return (settingsDefault);
				}

				// File converted
				Log.Write(() => LogMessages.SettingsFileConverted, "Configuration", LogLevel.Info, nameof(SettingsContainer));
			}

			// Validation runs on the converted text when there was a conversion, otherwise on the
			// file as read.
			bool xmlStatus = XmlValidationHelper.ValidateXml(xmlContent);
			if (!xmlStatus)
			{
				// The backup is taken before defaults overwrite the original, so the broken
				// content is kept.
				BackupSettingsFile(filename);
				InvalidCastException exp = new InvalidCastException(ErrorHandling.SettingsFileCorrupted);
				Log.Write(() => exp.Message, "Configuration", LogLevel.Error, nameof(SettingsContainer), exp);
				Log.Write(() => string.Format(LogMessages.SettingsFileBackupCreated_, CommonBodeDefinitions.OldDeviceSettingsFile),
					"Configuration", LogLevel.Info, nameof(SettingsContainer), exp);
				Settings fixSettings = new Settings();
				Serialize(fixSettings);
				return (fixSettings);
			}

			if (xmlConverted)
			{
				// The converted content is written back so the next load starts from the current
				// format.
				Serialize(XmlConversionHelper.XmlStringToObject<Settings>(xmlContent));
			}
		}

		// Without convertAndValidateXml the text is deserialized as is, with no version or schema
		// checks.
		return (XmlConversionHelper.XmlStringToObject<Settings>(xmlContent));
	}

	/// <summary>
	/// Backup corrupted settings file
	/// </summary>
	private static void BackupSettingsFile(string filename)
	{
		// Any earlier backup is overwritten, so only the latest broken file is kept.
		System.IO.File.Copy(filename, CommonBodeDefinitions.OldDeviceSettingsFile, true);
		// Read and write for user, group and others (666).
		UnixFileHelper.ChangeUnixFileRights(CommonBodeDefinitions.OldDeviceSettingsFile,
			FileAccessPermissions.UserRead | FileAccessPermissions.UserWrite |
			FileAccessPermissions.GroupRead | FileAccessPermissions.GroupWrite |
			FileAccessPermissions.OtherRead | FileAccessPermissions.OtherWrite); // 666
		UnixFileHelper.ChangeUnixFileOwner(CommonBodeDefinitions.OldDeviceSettingsFile, LinuxUser.Root, LinuxGroup.System);
	}
}
