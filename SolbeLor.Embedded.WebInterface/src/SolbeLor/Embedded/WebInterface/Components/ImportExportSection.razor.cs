/*
 * Blazor component that exports the device settings and the shared user calibration folder as
 * signed zip downloads, and imports them back from uploaded files. Export signs and zips with
 * SettingsFileHelper.SignAndZipFileOrFolder and hands the bytes to a browser-side JS function.
 * Import has two steps: a Load handler checks size and signature, extracts into a temp folder and
 * sets flags, then the rendered Import or Cancel button applies or discards the upload. The
 * private flag fields carry that state between the handlers and BuildRenderTree. The per-block
 * checkboxes filter which settings are copied into SettingsService.CurrentSettings and which
 * ConfigurationBlocks are passed on for saving.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Blazorise;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Embedded.XmlConversionValidation;
using SolbeLor.Embedded.XmlConversionValidation.Helper;
using SolbeLor.Embedded.XmlConversionValidation.Properties;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Events;
using DeviceInformation = SolbeLor.Embedded.Helper.DeviceInformation;

namespace SolbeLor.Embedded.WebInterface.Components;

/// <summary>
/// Derives from ComponentBase and overrides BuildRenderTree, so all markup lives in code. Each
/// render reads the private fields below, and the event handlers change them between renders.
/// </summary>
public class ImportExportSection : ComponentBase
{
    #region V A R I A B L E S

    /// <summary>
    /// Text of the extracted settings XML. It is kept in memory because LoadSettingsFileAsync
    /// deletes the extracted file, and ImportSettings converts and deserializes this string. Every
    /// reset path sets it back to empty.
    /// </summary>
    private string fileTextContents = string.Empty;
    /// <summary>
    /// Name shown next to the settings picker: "Loading File..." while the upload is read, the
    /// uploaded file's name once the XML validates, and empty otherwise. The span that shows it is
    /// rendered only when it is not empty.
    /// </summary>
    private string fileName = string.Empty;
    /// <summary>
    /// Becomes false only when a settings upload fails the signature check, which makes the render
    /// show the warning alert; that alert still offers Import and Cancel. ImportSettings sets it
    /// back to true on both of its exits.
    /// </summary>
    private bool isUserSettingValid = true;
    /// <summary>
    /// Becomes false when a user-data zip fails the signature check, choosing the warning alert
    /// over the plain buttons. ImportUserData and CancelImportUserData also set it to false, which
    /// has no visible effect until the next upload sets it again.
    /// </summary>
    private bool isUserDataValid = true;
    /// <summary>
    /// Per-block import selection. System, log and user settings start on, while ethernet, USB and
    /// SCPI start off, so the select-all box starts unchecked.
    /// </summary>
    private bool systemSettingsSelected = true;
    private bool logSettingsSelected = true;
    private bool userSettingsSelected = true;
    /// <summary>
    /// Holds only the last value clicked on the select-all box. The box's rendered checked state is
    /// computed from the six block flags instead.
    /// </summary>
    private bool allSettingsSelected;
    private bool ethernetSettingsSelected;
    private bool usbSettingsSelected;
    private bool scpiSettingsSelected;
    /// <summary>
    /// True once an uploaded settings XML passes ValidateXml. It hides the settings picker and
    /// shows the block checkboxes with Import and Cancel.
    /// </summary>
    private bool isFileAvailable;
    /// <summary>
    /// True after a user-data zip was read and extracted, whether or not its signature held; only
    /// an exception in LoadUserDataFileAsync leaves it false. It hides the user-data picker and
    /// shows the import controls.
    /// </summary>
    private bool isUserDataFileAvailable;
    /// <summary>
    /// Upload limit in bytes: 5 * 1024 * 1024 = 5,242,880. The error message divides it by 1024, so
    /// it shows 5120.
    /// </summary>
    private const int MaxFileSizeSettingsXml = 5 * 1024 * 1024;
    /// <summary>
    /// Upload limit in bytes for user data: 10 * 1024 * 1024 = 10,485,760, shown as 10240 in the
    /// message.
    /// </summary>
    private const int MaxFileSizeUserDataZip = 10 * 1024 * 1024;

    #endregion

    #region P R O P E R T I E S

    /// <summary>
    /// Set by the Blazor DI container before OnInitialized runs. The null! initializer only
    /// silences nullable warnings.
    /// </summary>
    [Inject]
    private IJSRuntime JsRuntimeService { get; set; } = null!;

    [Inject]
    private IUpdateService UpdateService { get; set; } = null!;

    [Inject]
    private INotificationService NotificationService { get; set; } = null!;

    /// <summary>
    /// Holds the live CurrentSettings object that ImportSettings edits, and the temp settings file
    /// that the export writes and deletes.
    /// </summary>
    [Inject]
    private SettingsService SettingsService { get; set; } = null!;

    #endregion

    #region P R I V A T E   M E T H O D S

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // Clears the static error text that LoadSettingsFileAsync reports after a failed
        // ValidateXml, so text left from an earlier validation is not carried into this component.
        XmlValidationHelper.ErrorMessage = string.Empty;
        Log.Write(() => string.Format(Configuration._ComponentInitialized, nameof(ImportExportSection)));
    }

    /// <summary>
    /// Exports the current settings. It writes them to a temp file, signs and zips that file under
    /// a name built from the device serial number, and sends the bytes to the FileSave JS function.
    /// A null zip result is reported as a save error, while exceptions are only logged, without a
    /// notification.
    /// </summary>
    private async Task DownloadSettingsAsync()
    {
        try
        {
            // Removes any leftover temp file first, so the export never zips a stale one. The
            // finally block deletes it again after success or failure.
            SettingsService.DeleteTempSettingsFile();
            var filePath = SettingsService.SaveSettingsToTempFile();
            // This local shadows the fileName field, so the export never changes the name shown in
            // the import section. Format places the serial number into the name template.
            var fileName = string.Format(CommonBodeDefinitions.UserSettingsFileName, DeviceInformation.GetSerialNumber());
            var zipBytes = SettingsFileHelper.SignAndZipFileOrFolder(filePath, fileName);
            if (zipBytes is not null)
            {
                // The JS call is awaited, so a failure in the browser call ends in the catch below
                // instead of reporting success.
                await JsRuntimeService.InvokeVoidAsync("FileSave", zipBytes.ToArray(), fileName).ConfigureAwait(false);
                Log.Write(() => nameof(DownloadSettingsAsync));
                await NotificationService.Info(ErrorHandling.SettingsExportSuccessfully, ErrorHandling.ExportInfo);
            }
            else
            {
                var message = string.Format(ErrorHandling.ErrorSavingFile, fileName);
                await NotificationService.Error(message, ErrorHandling.ExportError);
                Log.Write(() => message);
            }
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, "WebInterface", LogLevel.Error, this, exp);
        }
        finally
        {
            SettingsService.DeleteTempSettingsFile();
        }
    }

    /// <summary>
    /// Sends the embedded XSD resource to the browser as validation.xsd through the same FileSave
    /// function. It has no try block, so a failing JS call propagates to the caller.
    /// </summary>
    private async Task DownloadXsdSchemaAsync()
    {
        var schema = Resources.SettingsXmlValidation_Version_1;
        await JsRuntimeService.InvokeVoidAsync("FileSave", schema, "validation.xsd").ConfigureAwait(false);
        Log.Write(() => nameof(DownloadXsdSchemaAsync));
    }

    /// <summary>
    /// Exports the shared user calibration folder as one signed zip named from the serial number
    /// and sends it through the DownloadZip JS function. Exceptions are logged only.
    /// </summary>
    private async Task DownloadUserDataAsync()
    {
        try
        {
            var zipFileName = string.Format(CommonBodeDefinitions.UserDataFileName,
                DeviceInformation.GetSerialNumber());
            var userCalPath = CommonBodeDefinitions.PathToSharedUserCalibration;

            // GetFiles lists only top-level files, so a folder that holds only subfolders also
            // counts as empty here. The empty case only raises an info notice, and the method goes
            // on to zip and download the folder.
            if (Directory.GetFiles(userCalPath).Length == 0)
            {
                Log.Write(() => ErrorHandling.UserDataEmptyExport);
                await NotificationService.Info(ErrorHandling.UserDataEmptyExport, ErrorHandling.ExportInfo);
            }
            
            // The same helper as the settings export, given a folder path here instead of a single
            // file.
            var zipBytes = SettingsFileHelper.SignAndZipFileOrFolder(userCalPath, zipFileName);
            if (zipBytes is not null)
            {
                await JsRuntimeService.InvokeVoidAsync("DownloadZip", zipBytes.ToArray(), zipFileName)
                    .ConfigureAwait(false);
                Log.Write(() => nameof(DownloadUserDataAsync));
                await NotificationService.Info(ErrorHandling.UserDataExportSuccessfully, ErrorHandling.ExportInfo);
            }
            else
            {
                var message = string.Format(ErrorHandling.ErrorSavingFile, zipFileName);
                await NotificationService.Error(message, ErrorHandling.ExportError);
                Log.Write(() => message);
            }
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, "WebInterface", LogLevel.Error, this, exp);
        }
    }

    /// <summary>
    /// First step of a settings import. It rejects files over the limit, copies the upload into
    /// memory, and checks the signature while extracting into a temp folder. It then reads and
    /// schema-validates the extracted settings XML. It only sets fields; the settings are applied
    /// later by ImportSettings.
    /// </summary>
    private async Task LoadSettingsFileAsync(InputFileChangeEventArgs e)
    {
        var file = e.File;
        // Uses the size the browser reports before any stream is opened, so an oversize file gets
        // a notice naming the limit in KB (5,242,880 / 1024 = 5120).
        if (file.Size > MaxFileSizeSettingsXml)
        {
            await NotificationService.Error(string.Format(ErrorHandling.FileSizeTooBig, MaxFileSizeSettingsXml / 1024), ErrorHandling.ImportError);
            // The OverflowException only carries the message into the log call and is never
            // thrown.
            var exp = new OverflowException(string.Format(ErrorHandling.FileSizeTooBig, MaxFileSizeSettingsXml / 1024));
            Log.Write(() => exp.Message, "WebInterface", LogLevel.Error, this, exp);
            return;
        }
        
        // Fixed folder under the system temp path. CreateAndCleanUpDirectory prepares it before
        // extraction.
        var destinationDir = Path.Combine(Path.GetTempPath(), CommonBodeDefinitions.UserSettingFolderName);
        try
        {
            FileOperations.CreateAndCleanUpDirectory(destinationDir);
            
            // Blazor renders once at the handler's first incomplete await, so this text is visible
            // while the upload is copied and checked.
            fileName = "Loading File...";
            var ms = new MemoryStream();
            // OpenReadStream gets the same limit as the size check and enforces it while reading.
            // A read that goes past the limit throws and ends in the catch below.
            await file.OpenReadStream(MaxFileSizeSettingsXml).CopyToAsync(ms);
            // A failed signature sets only the flag that switches the render to the warning alert.
            // The XML below is still read and validated either way.
            if(SettingsFileHelper.CheckSignatureAndExtract(ms, destinationDir))
            {
                isUserSettingValid = true;
                Log.Write(() => Configuration.UserDataImportSuccessfully);
            }
            else
            {
                var message = string.Format(ErrorHandling.ErrorValidatingFile, file.Name);
                await NotificationService.Error(message, ErrorHandling.ImportError); 
                Log.Write(() => message);
                isUserSettingValid = false;
            }

            // Opens the settings file by its fixed name in the extraction folder. If the zip held
            // no such file, the open throws, and the catch only logs it.
            using var reader = new StreamReader(Path.Combine(destinationDir, CommonBodeDefinitions.DeviceSettingsFileName));
            var text = await reader.ReadToEndAsync().ConfigureAwait(false);
            fileTextContents = text;
            // ValidateXml decides whether the selection panel appears. On failure its error text
            // goes to both the notification and the log, and fileName is cleared so the name span
            // disappears.
            isFileAvailable = XmlValidationHelper.ValidateXml(fileTextContents);
            if (isFileAvailable)
            {
                fileName = file.Name;
                Log.Write(() => string.Format(Configuration.ActionSuccess, nameof(LoadSettingsFileAsync)));
            }
            else
            {
                await NotificationService.Error(XmlValidationHelper.ErrorMessage, ErrorHandling.ImportError);
                fileName = string.Empty;
                var exp = new IOException(XmlValidationHelper.ErrorMessage);
                Log.Write(() => exp.Message, "WebInterface", LogLevel.Error, this, exp);
            }
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message, "WebInterface", LogLevel.Error, this, exp);
        }
        finally
        {
            // Deletes only the extracted XML, also when an earlier step threw. fileTextContents
            // already holds the text for ImportSettings, so nothing later reads this file.
            File.Delete(Path.Combine(destinationDir, CommonBodeDefinitions.DeviceSettingsFileName));
        }
    }

    /// <summary>
    /// Applies a loaded settings XML. It converts the XML to the current format, copies the
    /// selected blocks into SettingsService.CurrentSettings, persists them and reloads the page.
    /// The notification tasks are discarded with _ = because the method is synchronous.
    /// </summary>
    private void ImportSettings()
    {
        // GetXmlSettingsVersion reads the format version from the text, so Convert can bring an
        // older file to the current layout. An empty result means the conversion failed.
        var (newXmlFile, hasBeenConverted) = SettingsConverter.Convert(fileTextContents, XmlConversionHelper.GetXmlSettingsVersion(fileTextContents));
        // The failure path resets the import state and returns before ChangeSettingsStartEvent is
        // raised, so a start event is never left without its end event.
        if (string.IsNullOrEmpty(newXmlFile))
        {
            _ = NotificationService.Error(ErrorHandling.XmlConversionError, ErrorHandling.ImportError);
            fileTextContents = string.Empty;
            isFileAvailable = false;
            isUserSettingValid = true;
            var exp = new InvalidCastException(ErrorHandling.XmlConversionError);
            Log.Write(() => exp.Message, "WebInterface", LogLevel.Error, this, exp);
            UpdateService.StateChanged();
            return;
        }

        // Raised before any CurrentSettings field changes. The matching end event is the last step
        // of the method.
        ChangeSettingsStartEvent.Raise();

        // tempSettings holds every block from the file. Only blocks whose checkbox is set are
        // copied below; the rest of CurrentSettings keeps its current values.
        var tempSettings = XmlConversionHelper.XmlStringToObject<Settings>(newXmlFile);
        // From the system block only Description and DeviceName are taken, not the whole
        // SystemSettingsConfiguration object. The LED configuration is carried over along with
        // them.
        if (systemSettingsSelected)
        {
            SettingsService.CurrentSettings.SystemSettingsConfiguration.Description =
                tempSettings.SystemSettingsConfiguration.Description;
            SettingsService.CurrentSettings.SystemSettingsConfiguration.DeviceName =
                tempSettings.SystemSettingsConfiguration.DeviceName;
            SettingsService.CurrentSettings.LedConfiguration =
                tempSettings.LedConfiguration;
        }

        if (ethernetSettingsSelected)
        {
            // Whole configuration objects are assigned here, so CurrentSettings then refers to the
            // instances deserialized into tempSettings.
            SettingsService.CurrentSettings.EthernetConfiguration = tempSettings.EthernetConfiguration;
        }

        if (usbSettingsSelected)
        {
            SettingsService.CurrentSettings.UsbConfiguration = tempSettings.UsbConfiguration;
        }

        if (logSettingsSelected)
        {
            SettingsService.CurrentSettings.LogConfiguration = tempSettings.LogConfiguration;
        }

        if (scpiSettingsSelected)
        {
            SettingsService.CurrentSettings.ScpiRunnerSettings = tempSettings.ScpiRunnerSettings;
        }

        if (userSettingsSelected)
        {
            SettingsService.CurrentSettings.UserConfiguration = tempSettings.UserConfiguration;
        }

        // Writes the edited CurrentSettings first. SaveSettings then receives the mask of selected
        // blocks built by BoolToConfigurationBlock.
        SettingsContainer.Serialize(SettingsService.CurrentSettings, false);

        SystemEventHelper.SaveSettings(BoolToConfigurationBlock());

        _ = NotificationService.Success(Configuration.ImportFinished, Configuration.ImportSuccess);
        Log.Write(() => Configuration.ImportSuccessful);

        // Resets the loading state so the picker shows again. isUserSettingValid returns to true
        // so the warning alert is dropped on the next load.
        fileName = string.Empty;
        fileTextContents = string.Empty;
        isFileAvailable = false;
        isUserSettingValid = true;

        UpdateService.StateChanged();
        // ReloadPage starts the browser reload without awaiting it, so the end event is raised
        // right after.
        ReloadPage();
        ChangeSettingsEndEvent.Raise();
    }

    /// <summary>
    /// Drops a loaded settings file from memory only; the extracted XML was already deleted in
    /// LoadSettingsFileAsync. isUserSettingValid is left unchanged.
    /// </summary>
    private void CancelImportSettings()
    {
        fileName = string.Empty;
        fileTextContents = string.Empty;
        isFileAvailable = false;
        UpdateService.StateChanged();
    }

    /// <summary>
    /// Handler for the select-all box that copies its new value to all six block flags. The cast
    /// unboxes the ChangeEventArgs value, which is a bool for a checkbox. A null value becomes
    /// false, and a value of any other type throws InvalidCastException.
    /// </summary>
    private void CheckboxAllClicked(object? checkedValue)
    {
        allSettingsSelected = (bool?)checkedValue ?? false;
        systemSettingsSelected = allSettingsSelected;
        ethernetSettingsSelected = allSettingsSelected;
        usbSettingsSelected = allSettingsSelected;
        logSettingsSelected = allSettingsSelected;
        userSettingsSelected = allSettingsSelected;
        scpiSettingsSelected = allSettingsSelected;
    }

    /// <summary>
    /// Turns the checkbox flags into a ConfigurationBlocks bit mask for
    /// SystemEventHelper.SaveSettings. For example, the starting selection of system, log and user
    /// gives SystemSettings | Led | LogSettings. userSettingsSelected adds no flag in this mapping.
    /// </summary>
    private ConfigurationBlocks BoolToConfigurationBlock()
    {
        // Starts from zero, the value with no flag set, so the mask stays 0 when every box is off.
        ConfigurationBlocks configurationBlocks = 0;
        if (systemSettingsSelected)
        {
            // The LED settings are imported with the system settings.
            configurationBlocks |= ConfigurationBlocks.SystemSettings | ConfigurationBlocks.Led;
        }
        
        if (ethernetSettingsSelected)
        {
            configurationBlocks |= ConfigurationBlocks.EthernetSettings;
        }
        
        if (usbSettingsSelected)
        {
            configurationBlocks |= ConfigurationBlocks.UsbSettings;
        }

        if (logSettingsSelected)
        {
            configurationBlocks |= ConfigurationBlocks.LogSettings;
        }

        if (scpiSettingsSelected)
        {
            configurationBlocks |= ConfigurationBlocks.ScpiSettings;
        }
        return configurationBlocks;
    }

    /// <summary>
    /// First step of a user-data import. It checks the size, copies the zip into memory, and
    /// extracts it into a fixed temp folder while checking its signature. The extracted files stay
    /// there until ImportUserData or CancelImportUserData deletes the folder.
    /// </summary>
    private async Task LoadUserDataFileAsync(InputFileChangeEventArgs e)
    {
        var file = e.File;
        // Same pre-read size check as the settings upload, using the 10 MB limit (10,485,760 /
        // 1024 = 10240 in the message).
        if (file.Size > MaxFileSizeUserDataZip)
        {
            await NotificationService.Error(string.Format(ErrorHandling.FileSizeTooBig, MaxFileSizeUserDataZip / 1024), ErrorHandling.ImportError);
            var exp = new OverflowException(string.Format(ErrorHandling.FileSizeTooBig, MaxFileSizeUserDataZip / 1024));
            Log.Write(() => exp.Message, "WebInterface", LogLevel.Error, this, exp);
            return;
        }
        
        var destinationDir = Path.Combine(Path.GetTempPath(), CommonBodeDefinitions.UserDataFolderName);
        try
        {
            FileOperations.CreateAndCleanUpDirectory(destinationDir);
            
            var ms = new MemoryStream();
            await file.OpenReadStream(MaxFileSizeUserDataZip).CopyToAsync(ms);
            // Both outcomes set isUserDataFileAvailable, so the Import button appears either way.
            // The valid flag only chooses between the plain buttons and the warning alert.
            if (SettingsFileHelper.CheckSignatureAndExtract(ms, destinationDir))
            {
                isUserDataFileAvailable = true;
                isUserDataValid = true;
                Log.Write(() => "UserData is valid");
            }
            else
            {
                isUserDataFileAvailable = true;
                isUserDataValid = false;
                var message = string.Format(ErrorHandling.ErrorValidatingFile, file.Name);
                await NotificationService.Error(message, ErrorHandling.ImportError); 
                Log.Write(() => message);
            }
        }
        catch (Exception)
        {
            isUserDataFileAvailable = false;
            var message = string.Format(ErrorHandling.ErrorImportingFile, file.Name);
            await NotificationService.Error(message, ErrorHandling.ImportError); 
            Log.Write(() => message);
            Directory.Delete(destinationDir, true);
        }

        // Runs after success, failed validation and a caught exception. The oversize return above
        // skips it.
        UpdateService.StateChanged();
    }

    /// <summary>
    /// Second step of a user-data import: copies the extracted temp folder into the shared user
    /// calibration path. A true copy result raises UpdatePermissionOfUserDataEvent, while false
    /// shows a warning that no files were imported. An exception shows an error notice only.
    /// </summary>
    private void ImportUserData()
    {
        var targetPath = CommonBodeDefinitions.PathToSharedUserCalibration;
        var sourcePath = Path.Combine(Path.GetTempPath(), CommonBodeDefinitions.UserDataFolderName);
        try
        {
            if (FileOperations.CopyFilesRecursively(sourcePath, targetPath))
            {
                _ = NotificationService.Info(Configuration.UserDataImportSuccessfully, Configuration.ImportOK);
                Log.Write(() => Configuration.UserDataImportSuccessfully);
                UpdatePermissionOfUserDataEvent.Raise();
            }
            else
            {
                _ = NotificationService.Warning(ErrorHandling.UserDataImportNoFiles, ErrorHandling.ImportWarning);
            }
        }
        catch (Exception)
        {
            _ = NotificationService.Error(ErrorHandling.UserDataImportNotSuccessfully, ErrorHandling.ImportError);
        }

        // This cleanup runs whatever the copy did. The flags are reset and the temp folder is
        // deleted recursively, so the next upload starts from a fresh folder.
        isUserDataValid = false;
        isUserDataFileAvailable = false;
        Directory.Delete(sourcePath, true);
        UpdateService.StateChanged();
    }

    /// <summary>
    /// Discards a loaded user-data zip by deleting its extraction folder recursively and resetting
    /// both flags.
    /// </summary>
    private void CancelImportUserData()
    {
        var destinationDir = Path.Combine(Path.GetTempPath(), CommonBodeDefinitions.UserDataFolderName);
        Directory.Delete(destinationDir, true);
        isUserDataValid = false;
        isUserDataFileAvailable = false;
        UpdateService.StateChanged();
    }

    [JSInvokable]
    private void ReloadPage()
    {
        // Starts location.reload in the browser and discards the returned task, so the caller
        // continues at once.
        _ = JsRuntimeService.InvokeVoidAsync("location.reload").ConfigureAwait(false);
        Log.Write(() => LogMessages.ReloadWebPage);
    }

    #endregion

    #region R E N D E R I N G

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Friendly device type name, formatted into each section's description text.
        var deviceName = DeviceInformation.GetBoardDeviceTypeFriendlyName();

        // Sequence numbers are fixed per source position and rise through the method. Blazor's
        // diff uses them to match frames between renders, so a new frame needs its own unused
        // literal, not a computed value.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-12 normal-div");
        builder.OpenElement(2, "h4");
        builder.AddMarkupContent(3, "<span id=\"importExportSectionHeadingText\" class=\"las la-exchange-alt heading-section-icon\"></span>\n\t\t");
        builder.AddContent(4, Configuration.ImportExportHeading);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");

        // Card that holds the export rows and then the import rows, in that order.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "id", "importExportSectionContentSection");
        builder.AddAttribute(8, "class", "card col-12 custom-card");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-body");

        // export heading
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "row");
        builder.OpenElement(13, "h6");
        builder.AddAttribute(14, "id", "importExportSectionExportSubHeadingText");
        builder.OpenElement(15, "strong");
        builder.AddContent(16, Configuration.ExportHeading);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\t\t");

        // export settings
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "row row-colors");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-sm");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "id", "importExportSectionExportDescText");
        builder.AddAttribute(24, "class", "panel-sub-head ");
        builder.AddContent(25, string.Format(Configuration.ExportDesc, deviceName));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n\t\t\t");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "col-sm");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "id", "importExportSectionExportButton");
        builder.AddAttribute(31, "class", "btn btn-custom importexport-btn");
        builder.AddAttribute(32, "style", "width: 200px");
        // The button click runs DownloadSettingsAsync through an EventCallback bound to this
        // component, which also triggers a re-render when the task completes.
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadSettingsAsync));
        builder.AddContent(34, Configuration.ExportSettingsFile);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n\t\t\n\t\t");

        // export user data
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "row row-colors");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "col-sm");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "id", "importExportSectionExportUserCalibartionDescText");
        builder.AddAttribute(42, "class", "panel-sub-head ");
        builder.AddContent(43, string.Format(Configuration.ExportUserDataDesc, deviceName));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n\t\t\t");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "col-sm");
        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "id", "importExportSectionExportUserDataButton");
        builder.AddAttribute(49, "class", "btn btn-custom importexport-btn");
        builder.AddAttribute(50, "style", "width: 200px");
        // Starts the user-data export. It uses the same row layout as the settings export above.
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadUserDataAsync));
        builder.AddContent(52, Configuration.ExportUserDataFile);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n\t\t\n\t\t");

        // import heading
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "row row-padding-color");
        builder.OpenElement(56, "h6");
        builder.AddAttribute(57, "id", "importExportSectionImportSubHeadingText");
        builder.OpenElement(58, "strong");
        builder.AddContent(59, Configuration.ImportFile);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n\t\t");

        // import settings
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "row row-colors");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "col-sm-12");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "row row-colors");
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "col-sm");
        builder.OpenElement(69, "span");
        builder.AddAttribute(70, "id", "importExportSectionImportDescText");
        builder.AddAttribute(71, "class", "panel-sub-head");
        builder.AddContent(72, string.Format(Configuration.ImportDesc, deviceName));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n\t\t\t\t\t");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "col-sm");
        builder.OpenElement(76, "label");
        builder.AddAttribute(77, "id", "importExportSectionImportSettingsFileButton");
        // The label wraps a hidden InputFile, so clicking the label opens the file dialog. Once a
        // file is loaded the class becomes "btn btn-custom importexport-btn d-none", which hides
        // the picker.
        builder.AddAttribute(78, "class", "btn btn-custom importexport-btn " + (isFileAvailable ? "d-none" : string.Empty));
        builder.AddAttribute(79, "style", "width: 200px");
        builder.AddContent(80, Configuration.ImportSettingsFile);
        builder.AddMarkupContent(81, "\n\t\t\t\t\t\t\t");
        builder.OpenComponent<InputFile>(82);
        builder.AddComponentParameter(83, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadSettingsFileAsync));
        // accept only narrows the browser's file picker to the settings extension. The size and
        // signature checks happen in LoadSettingsFileAsync.
        builder.AddComponentParameter(84, "accept", CommonBodeDefinitions.UserSettingsFileExtension);
        builder.AddComponentParameter(85, "hidden", true);
        builder.CloseComponent();
        builder.CloseElement();

        // Shows "Loading File..." during the upload and the real name after validation. The span
        // is omitted when fileName is empty.
        if (!string.IsNullOrEmpty(fileName))
        {
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "id", "importExportSectionFileNameOutputText");
            builder.AddAttribute(88, "class", "panel-sub-head");
            builder.AddAttribute(89, "style", "margin-left: 20px");
            builder.AddContent(90, Configuration.InputFilename);
            builder.AddContent(91, " ");
            builder.AddContent(92, fileName);
            builder.CloseElement();
        }

        // The block checkboxes and the Import and Cancel controls appear only after the uploaded
        // XML passed validation.
        if (isFileAvailable)
        {
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "import-selection");
            builder.OpenElement(95, "h6");
            builder.AddAttribute(96, "id", "importExportSectionWhichSettingsSubHeadingText");
            builder.AddContent(97, Configuration.WhichSettingsToImport);
            builder.CloseElement();
            builder.AddMarkupContent(98, "\n\t\t\t\t\t\t\t\t");

            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "form-check");
            builder.OpenElement(101, "input");
            builder.AddAttribute(102, "id", "importExportSectionAllSettingsCheckboxInput");
            builder.AddAttribute(103, "class", "form-check-input");
            builder.AddAttribute(104, "type", "checkbox");
            builder.AddAttribute(105, "value", "");
            // Checked only when all six flags are set. With the starting selection (ethernet, USB
            // and SCPI off) it renders unchecked.
            builder.AddAttribute(106, "checked", systemSettingsSelected && ethernetSettingsSelected && usbSettingsSelected && logSettingsSelected && scpiSettingsSelected && userSettingsSelected);
            builder.AddAttribute(107, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => CheckboxAllClicked(args.Value)));
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n\t\t\t\t\t\t\t\t\t");
            builder.OpenElement(109, "label");
            builder.AddAttribute(110, "id", "importExportSectionAllSettingsCheckboxText");
            builder.AddAttribute(111, "class", "form-check-label");
            builder.AddAttribute(112, "for", "importExportSectionAllSettingsCheckboxInput");
            builder.AddContent(113, Configuration.ImportSettingsAll);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(114, "\n\t\t\t\t\t\t\t\t");

            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "form-check");
            builder.OpenElement(117, "input");
            builder.AddAttribute(118, "id", "importExportSectionSettingsSystemCheckboxInput");
            builder.AddAttribute(119, "class", "form-check-input");
            builder.AddAttribute(120, "type", "checkbox");
            builder.AddAttribute(121, "value", "");
            // Two-way binding written out by hand: FormatValue supplies the checked value,
            // CreateBinder stores the new bool in the field, and SetUpdatesAttributeName tells the
            // renderer that the onchange handler updates checked.
            builder.AddAttribute(122, "checked", BindConverter.FormatValue(systemSettingsSelected));
            builder.AddAttribute(123, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => systemSettingsSelected = value, systemSettingsSelected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(124, "\n\t\t\t\t\t\t\t\t\t");
            builder.OpenElement(125, "label");
            builder.AddAttribute(126, "id", "importExportSectionSettingsSystemCheckboxText");
            builder.AddAttribute(127, "class", "form-check-label");
            builder.AddAttribute(128, "for", "importExportSectionSettingsSystemCheckboxInput");
            builder.AddContent(129, Configuration.ImportSettingsSystem);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n\t\t\t\t\t\t\t\t");

            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "form-check");
            builder.OpenElement(133, "input");
            builder.AddAttribute(134, "id", "importExportSectionSettingsEthernetCheckboxInput");
            builder.AddAttribute(135, "class", "form-check-input");
            builder.AddAttribute(136, "type", "checkbox");
            builder.AddAttribute(137, "value", "");
            builder.AddAttribute(138, "checked", BindConverter.FormatValue(ethernetSettingsSelected));
            builder.AddAttribute(139, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => ethernetSettingsSelected = value, ethernetSettingsSelected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n\t\t\t\t\t\t\t\t\t");
            builder.OpenElement(141, "label");
            builder.AddAttribute(142, "id", "importExportSectionSettingsEthernetCheckboxText");
            builder.AddAttribute(143, "class", "form-check-label");
            builder.AddAttribute(144, "for", "importExportSectionSettingsEthernetCheckboxInput");
            builder.AddContent(145, Configuration.ImportSettingsEthernet);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(146, "\n\t\t\t\t\t\t\t\t");

            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "form-check");
            builder.OpenElement(149, "input");
            builder.AddAttribute(150, "id", "importExportSectionSettingsUsbCheckboxInput");
            builder.AddAttribute(151, "class", "form-check-input");
            builder.AddAttribute(152, "type", "checkbox");
            builder.AddAttribute(153, "value", "");
            builder.AddAttribute(154, "checked", BindConverter.FormatValue(usbSettingsSelected));
            builder.AddAttribute(155, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => usbSettingsSelected = value, usbSettingsSelected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(156, "\n\t\t\t\t\t\t\t\t\t");
            builder.OpenElement(157, "label");
            builder.AddAttribute(158, "id", "importExportSectionSettingsUsbCheckboxText");
            builder.AddAttribute(159, "class", "form-check-label");
            builder.AddAttribute(160, "for", "importExportSectionSettingsUsbCheckboxInput");
            builder.AddContent(161, Configuration.ImportSettingsUsb);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(162, "\n\t\t\t\t\t\t\t\t");

            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "form-check");
            builder.OpenElement(165, "input");
            builder.AddAttribute(166, "id", "importExportSectionSettingsLogCheckboxInput");
            builder.AddAttribute(167, "class", "form-check-input");
            builder.AddAttribute(168, "type", "checkbox");
            builder.AddAttribute(169, "value", "");
            builder.AddAttribute(170, "checked", BindConverter.FormatValue(logSettingsSelected));
            builder.AddAttribute(171, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => logSettingsSelected = value, logSettingsSelected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(172, "\n\t\t\t\t\t\t\t\t\t");
            builder.OpenElement(173, "label");
            builder.AddAttribute(174, "id", "importExportSectionSettingsLogCheckboxText");
            builder.AddAttribute(175, "class", "form-check-label");
            builder.AddAttribute(176, "for", "importExportSectionSettingsLogCheckboxInput");
            builder.AddContent(177, Configuration.ImportSettingsLog);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(178, "\n\t\t\t\t\t\t\t\t");

            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "form-check");
            builder.OpenElement(181, "input");
            builder.AddAttribute(182, "id", "importExportSectionSettingsScpiCheckboxInput");
            builder.AddAttribute(183, "class", "form-check-input");
            builder.AddAttribute(184, "type", "checkbox");
            builder.AddAttribute(185, "value", "");
            builder.AddAttribute(186, "checked", BindConverter.FormatValue(scpiSettingsSelected));
            builder.AddAttribute(187, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => scpiSettingsSelected = value, scpiSettingsSelected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(188, "\n\t\t\t\t\t\t\t\t\t");
            builder.OpenElement(189, "label");
            builder.AddAttribute(190, "id", "importExportSectionSettingsScpiCheckboxText");
            builder.AddAttribute(191, "class", "form-check-label");
            builder.AddAttribute(192, "for", "importExportSectionSettingsScpiCheckboxInput");
            builder.AddContent(193, Configuration.ImportSettingsScpi);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(194, "\n\t\t\t\t\t\t\t\t");

            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "form-check");
            builder.OpenElement(197, "input");
            builder.AddAttribute(198, "id", "importExportSectionSettingsUserCheckboxInput");
            builder.AddAttribute(199, "class", "form-check-input");
            builder.AddAttribute(200, "type", "checkbox");
            builder.AddAttribute(201, "value", "");
            builder.AddAttribute(202, "checked", BindConverter.FormatValue(userSettingsSelected));
            builder.AddAttribute(203, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => userSettingsSelected = value, userSettingsSelected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(204, "\n\t\t\t\t\t\t\t\t\t");
            builder.OpenElement(205, "label");
            builder.AddAttribute(206, "id", "importExportSectionSettingsUserCheckboxText");
            builder.AddAttribute(207, "class", "form-check-label");
            builder.AddAttribute(208, "for", "importExportSectionSettingsUserCheckboxInput");
            builder.AddContent(209, Configuration.ImportSettingsUser);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // A failed signature shows the same Import and Cancel actions, but inside a warning
            // alert with the not-valid message and description.
            if (!isUserSettingValid)
            {
                builder.OpenElement(210, "div");
                builder.AddAttribute(211, "class", "row row-colors");
                builder.OpenElement(212, "div");
                builder.AddAttribute(213, "class", "col-sm");
                builder.OpenComponent<Alert>(214);
                builder.AddComponentParameter(215, "Color", Color.Warning);
                builder.AddComponentParameter(216, "Visible", true);
                builder.AddAttribute(217, "ChildContent", (RenderFragment)(alertBuilder =>
                {
                    alertBuilder.OpenComponent<AlertMessage>(218);
                    alertBuilder.AddComponentParameter(219, "id", "importExportSectionCalibrationAlertMessage");
                    alertBuilder.AddAttribute(220, "ChildContent", (RenderFragment)(textBuilder =>
                        textBuilder.AddContent(221, Configuration.ImportFileNotValidMessage)));
                    alertBuilder.CloseComponent();
                    alertBuilder.AddMarkupContent(222, "\n\t\t\t\t\t\t\t\t\t\t\t");
                    alertBuilder.OpenComponent<AlertDescription>(223);
                    alertBuilder.AddComponentParameter(224, "id", "importExportSectionCalibrationAlertDescription");
                    alertBuilder.AddAttribute(225, "ChildContent", (RenderFragment)(textBuilder =>
                        textBuilder.AddContent(226, Configuration.ImportFileNotValidDescription)));
                    alertBuilder.CloseComponent();
                    alertBuilder.AddMarkupContent(227, "\n\n\t\t\t\t\t\t\t\t\t\t\t");
                    alertBuilder.OpenElement(228, "button");
                    alertBuilder.AddAttribute(229, "id", "importExportSectionImportDataButton");
                    alertBuilder.AddAttribute(230, "class", "btn btn-custom importexport-btn");
                    alertBuilder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportSettings));
                    alertBuilder.AddContent(232, Configuration.Import);
                    alertBuilder.CloseElement();
                    alertBuilder.AddMarkupContent(233, "\n\t\t\t\t\t\t\t\t\t\t\t");
                    alertBuilder.OpenElement(234, "button");
                    alertBuilder.AddAttribute(235, "id", "importExportSectionImportDataButton");
                    alertBuilder.AddAttribute(236, "class", "btn btn-danger btn-right importexport-btn");
                    alertBuilder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelImportSettings));
                    alertBuilder.AddContent(238, Configuration.Cancel);
                    alertBuilder.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(239, "button");
                builder.AddAttribute(240, "id", "importExportSectionImportSettingsButton");
                builder.AddAttribute(241, "class", "btn btn-custom importexport-btn");
                builder.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportSettings));
                builder.AddContent(243, Configuration.Import);
                builder.CloseElement();
                builder.AddMarkupContent(244, "\n\t\t\t\t\t\t\t\t");
                builder.OpenElement(245, "button");
                builder.AddAttribute(246, "id", "importExportSectionImportSettingsButton");
                builder.AddAttribute(247, "class", "btn btn-danger btn-right importexport-btn");
                builder.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelImportSettings));
                builder.AddContent(249, Configuration.Cancel);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(250, "\n\t\t");

        // import user data
        builder.OpenElement(251, "div");
        builder.AddAttribute(252, "class", "row row-colors");
        builder.OpenElement(253, "div");
        builder.AddAttribute(254, "class", "col-sm-12");
        builder.OpenElement(255, "div");
        builder.AddAttribute(256, "class", "row row-colors");
        builder.OpenElement(257, "div");
        builder.AddAttribute(258, "class", "col-sm");
        builder.OpenElement(259, "span");
        builder.AddAttribute(260, "id", "importExportSectionImportUserDataDescText");
        builder.AddAttribute(261, "class", "panel-sub-head");
        builder.AddContent(262, string.Format(Configuration.ImportUserDataDesc, deviceName));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(263, "\n\t\t\t\t\t");
        builder.OpenElement(264, "div");
        builder.AddAttribute(265, "class", "col-sm");
        builder.OpenElement(266, "label");
        builder.AddAttribute(267, "id", "importExportSectionImportUserDataFileButton");
        // Same hidden InputFile inside a label as the settings picker. d-none hides it while an
        // extracted user-data zip waits for Import or Cancel.
        builder.AddAttribute(268, "class", "btn btn-custom importexport-btn " + (isUserDataFileAvailable ? "d-none" : string.Empty));
        builder.AddAttribute(269, "style", "width: 200px");
        builder.AddContent(270, Configuration.ImportUserDataFile);
        builder.AddContent(271, " ");
        builder.OpenComponent<InputFile>(272);
        builder.AddComponentParameter(273, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadUserDataFileAsync));
        builder.AddComponentParameter(274, "accept", CommonBodeDefinitions.UserDataFileExtension);
        builder.AddComponentParameter(275, "hidden", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The user-data controls depend only on these two flags, which LoadUserDataFileAsync sets
        // and the Import and Cancel handlers clear.
        if (isUserDataFileAvailable)
        {
            // In this alert Cancel comes before Import. Both buttons call the same handlers as the
            // plain buttons below.
            if (!isUserDataValid)
            {
                builder.OpenElement(276, "div");
                builder.AddAttribute(277, "class", "row row-colors");
                builder.OpenElement(278, "div");
                builder.AddAttribute(279, "class", "col-sm");
                builder.OpenComponent<Alert>(280);
                builder.AddComponentParameter(281, "Color", Color.Warning);
                builder.AddComponentParameter(282, "Visible", true);
                builder.AddAttribute(283, "ChildContent", (RenderFragment)(alertBuilder =>
                {
                    alertBuilder.OpenComponent<AlertMessage>(284);
                    alertBuilder.AddComponentParameter(285, "id", "importExportSectionCalibrationAlertMessage");
                    alertBuilder.AddAttribute(286, "ChildContent", (RenderFragment)(textBuilder =>
                        textBuilder.AddContent(287, Configuration.ImportFileNotValidMessage)));
                    alertBuilder.CloseComponent();
                    alertBuilder.AddMarkupContent(288, "\n\t\t\t\t\t\t\t\t\t");
                    alertBuilder.OpenComponent<AlertDescription>(289);
                    alertBuilder.AddComponentParameter(290, "id", "importExportSectionCalibrationAlertDescription");
                    alertBuilder.AddAttribute(291, "ChildContent", (RenderFragment)(textBuilder =>
                        textBuilder.AddContent(292, Configuration.ImportFileNotValidDescription)));
                    alertBuilder.CloseComponent();
                    alertBuilder.AddMarkupContent(293, "\n\n\t\t\t\t\t\t\t\t\t");
                    alertBuilder.OpenElement(294, "button");
                    alertBuilder.AddAttribute(295, "id", "importExportSectionImportDataButton");
                    alertBuilder.AddAttribute(296, "class", "btn btn-danger importexport-btn");
                    alertBuilder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelImportUserData));
                    alertBuilder.AddContent(298, Configuration.Cancel);
                    alertBuilder.CloseElement();
                    alertBuilder.AddMarkupContent(299, "\n\n\t\t\t\t\t\t\t\t\t");
                    alertBuilder.OpenElement(300, "button");
                    alertBuilder.AddAttribute(301, "id", "importExportSectionImportDataButton");
                    alertBuilder.AddAttribute(302, "class", "btn btn-no-floating importexport-btn");
                    alertBuilder.AddAttribute(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportUserData));
                    alertBuilder.AddContent(304, Configuration.Import);
                    alertBuilder.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(305, "button");
                builder.AddAttribute(306, "id", "importExportSectionImportDataButton");
                builder.AddAttribute(307, "class", "btn btn-custom importexport-btn");
                builder.AddAttribute(308, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportUserData));
                builder.AddContent(309, Configuration.Import);
                builder.CloseElement();
                builder.AddMarkupContent(310, "\n\t\t\t\t\t\t");
                builder.OpenElement(311, "button");
                builder.AddAttribute(312, "id", "importExportSectionImportDataButton");
                builder.AddAttribute(313, "class", "btn btn-secondary btn-danger btn-right importexport-btn");
                builder.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelImportUserData));
                builder.AddContent(315, Configuration.Cancel);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion

    /// <summary>
    /// Static, so every instance of the component shares these events, each built from an id in
    /// CommonBodeDefinitions. ImportSettings raises the start and end events, and ImportUserData
    /// raises the permission event.
    /// </summary>
    private static readonly GlobalSystemEvent ChangeSettingsStartEvent = new GlobalSystemEvent(CommonBodeDefinitions.WebInterfaceChangeSettingsStartEventId);
    private static readonly GlobalSystemEvent ChangeSettingsEndEvent = new GlobalSystemEvent(CommonBodeDefinitions.WebInterfaceChangeSettingsEndEventId);
    private static readonly GlobalSystemEvent UpdatePermissionOfUserDataEvent = new GlobalSystemEvent(CommonBodeDefinitions.UpdatePermissionOfUserDataEventId);
}
