/*
 * Exposes an authenticated HTTP API that exports and imports the device's configuration as signed
 * zip archives. The two GET actions each package one source: the current settings, written to a
 * temporary file by the settings service, or the shared user calibration folder. Each is signed
 * and zipped, then returned as a download named with the device serial number. The POST action
 * takes both archives in one body. It verifies, validates, converts and applies the settings
 * first, and only then verifies the user data archive and copies it into the shared folder. Errors
 * in the GET actions are logged and answered with 500, while the POST action maps its failures to
 * 400, 422 or 500.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using System.IO.Compression;
using System.Net.Mime;
using SolbeLor.Embedded.XmlConversionValidation;
using SolbeLor.Embedded.XmlConversionValidation.Helper;
using Configuration = SolbeLor.Embedded.ResourceLibrary.Configuration;
using DeviceInformation = SolbeLor.Embedded.Helper.DeviceInformation;

namespace SolbeLor.Embedded.WebInterface.Controller;

[Route("api/[controller]")]
[ApiController]
[Authorize(AuthenticationSchemes = "Dab")]
public class DabController : ControllerBase
{
    /// <summary>
    /// Static, so every controller instance shares one event object; it is raised only after the
    /// imported user data files have been copied into place.
    /// </summary>
    private static readonly GlobalSystemEvent UpdatePermissionOfUserDataEvent = new(CommonBodeDefinitions.UpdatePermissionOfUserDataEventId);

    /// <summary>
    /// Created together with the controller rather than injected, so each controller instance works
    /// with its own service object.
    /// </summary>
    private SettingsService SettingsService { get; set; } = new();

    [HttpGet("settings")]
    [Authorize(AuthenticationSchemes = "Dab")]
    public IActionResult GetUserSettings()
    {
        try
        {
            // The temporary file created here is removed in the finally block, whether or not
            // signing and zipping succeed.
            var settingsFileName = SettingsService.SaveSettingsToTempFile();
            // The download name comes from the format string in CommonBodeDefinitions with the
            // serial number inserted, so exports from different devices get distinct names.
            var deviceSettingsFilename = string.Format(CommonBodeDefinitions.UserSettingsFileName, DeviceInformation.GetSerialNumber());

            var zipStream = SettingsFileHelper.SignAndZipFileOrFolder(settingsFileName, deviceSettingsFilename);

            // A null stream is turned into an exception so that it takes the same logged 500 path
            // as any other failure.
            if (zipStream == null)
                throw new InvalidOperationException();

            var settingsByteContent = zipStream.ToArray();

            return File(settingsByteContent, MediaTypeNames.Application.Zip, deviceSettingsFilename);
        }
        catch (Exception exception)
        {
            Log.Write(() => $"{exception.Message}",
                LogIds.WebInterface,
                LogLevel.Error, this, exception);

            // The client only gets a generic message; the exception details go to the log above.
            return StatusCode(500, new { message = "An error occurred" });
        }
        finally
        {
            // Runs after the file result or the error result has been built, so the temporary
            // settings file does not outlive the request.
            SettingsService.DeleteTempSettingsFile();
        }
    }

    [HttpGet("userdata")]
    [Authorize(AuthenticationSchemes = "Dab")]
    public IActionResult GetUserData()
    {
        try
        {
            var userDataFilename = string.Format(CommonBodeDefinitions.UserDataFileName,
                DeviceInformation.GetSerialNumber());
            var folderPath = CommonBodeDefinitions.PathToSharedUserCalibration;

            // Check if directory is empty, if so log a warning
            if (Directory.GetFiles(folderPath).Length == 0)
            {
                Log.Write(() => ErrorHandling.UserDataEmptyExport,
                    LogIds.WebInterface,
                    LogLevel.Warning, this);
            }

            var zipStream = SettingsFileHelper.SignAndZipFileOrFolder(folderPath, userDataFilename);

            if (zipStream == null)
                throw new InvalidOperationException();

            var userDataByteContent = zipStream.ToArray();

            return File(userDataByteContent, MediaTypeNames.Application.Zip, userDataFilename);
        }
        catch (Exception exception)
        {
            Log.Write(() => $"{exception.Message}",
                LogIds.WebInterface,
                LogLevel.Error, this, exception);

            return StatusCode(500, new { message = "An error occurred" });
        }
        finally
        {
            SettingsService.DeleteTempSettingsFile();
        }
    }

    [HttpPost]
    [Authorize(AuthenticationSchemes = "Dab")]
    public IActionResult Post([FromBody] DabData data)
    {
        try
        {
            // Both archives are required, and these checks run before any directory is created or
            // cleaned.
            if (data.SettingsData == null)
            {
                return StatusCode(400, new { message = "No settings data specified." });
            }

            if (data.UserData == null)
            {
                return StatusCode(400, new { message = "No user data specified." });
            }

            var extractPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), CommonBodeDefinitions.UserSettingFolderName);
            // The extraction folder lives under the system temp path and is cleaned first, so
            // files from an earlier import cannot mix with this archive.
            FileOperations.CreateAndCleanUpDirectory(extractPath);

            using var settingsStream = new MemoryStream(data.SettingsData);

            // Verify the file signature and extract its contents
            var isSignatureValid = SettingsFileHelper.CheckSignatureAndExtract(settingsStream, extractPath);

            // Settings are written and applied before the user data archive is even checked, so a
            // later user data failure leaves the new settings in effect.
            if (isSignatureValid)
            {
                var settingsFilePath = Path.Combine(extractPath, CommonBodeDefinitions.DeviceSettingsFileName);

                var xmlContent = System.IO.File.ReadAllText(settingsFilePath);

                var isValidSettings = XmlValidationHelper.ValidateXml(xmlContent);
                // If validation fails, nothing is applied and the user data archive is not
                // processed.
                if (isValidSettings)
                {
                    // The version read from the XML tells the converter which format it is
                    // converting from.
                    var (convertedXml, wasConverted) = SettingsConverter.Convert(xmlContent,
                        XmlConversionHelper.GetXmlSettingsVersion(xmlContent));

                    // An empty conversion result is rejected with 422 and the live settings file
                    // is left untouched.
                    if (!string.IsNullOrEmpty(convertedXml))
                    {
                        // The live settings file is overwritten and reloaded, so the service holds
                        // the new values before the four configuration blocks are saved.
                        System.IO.File.WriteAllText(CommonBodeDefinitions.DeviceSettingsFile, convertedXml);
                        SettingsService.LoadSettingsFromFile();

                        SystemEventHelper.SaveSettings(ConfigurationBlocks.User | ConfigurationBlocks.Device |
                                                       ConfigurationBlocks.Safety |
                                                       ConfigurationBlocks.ExternalInterfaces);

                        Log.Write(() => Configuration.UserDataImportSuccessfully, LogIds.WebInterface,
                            LogLevel.Warning, this);
                    }
                    else
                    {

                        return StatusCode(422, new { message = "Invalid settings file." });
                    }
                }
                else
                {
                    return StatusCode(422, new { message = "Invalid settings file." });
                }
            }
            else
            {
                return StatusCode(422, new { message = "Settings file signature could not be verified." });
            }

            // Reuses the variable for a second, separate temp folder that the user data archive
            // extracts into.
            extractPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), CommonBodeDefinitions.UserDataFolderName);

            FileOperations.CreateAndCleanUpDirectory(extractPath);

            using var userDataStream = new MemoryStream(data.UserData);

            var directoryPath = CommonBodeDefinitions.PathToSharedUserCalibration;

            // Creates the copy destination if the device has no shared calibration folder yet.
            if (!System.IO.Directory.Exists(directoryPath))
            {
                System.IO.Directory.CreateDirectory(directoryPath);
            }

            // Verify the file signature and extract its contents
            isSignatureValid = SettingsFileHelper.CheckSignatureAndExtract(userDataStream, extractPath);

            if (!isSignatureValid)
            {
                return StatusCode(422, new { message = "User data signature could not be verified." });
            }

            // Guarantees a source directory exists for the copy even if extraction left none
            // behind.
            if (!Directory.Exists(extractPath))
            {
                Directory.CreateDirectory(extractPath);
            }

            // A false result from the copy becomes a 500, but the settings applied earlier stay in
            // place.
            if (!FileOperations.CopyFilesRecursively(extractPath, directoryPath, true))
                return StatusCode(500, new { message = "Failed to update User data on device." });

            UpdatePermissionOfUserDataEvent.Raise();

            return Ok(new { message = "User settings and user data updated successfully." });
        }
        catch (Exception exception)
        {
            // Unlike the GET actions, this handler does not log the error and sends the exception
            // message to the client.
            return StatusCode(500, new { message = "An error occurred", error = exception.Message });
        }
    }
}
