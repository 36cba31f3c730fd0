/*
 * Exports the settings through the import and export section, changes them, uploads the exported
 * file and imports it with the default block selection; the test checks that only the selected
 * blocks come back, that they reach the settings file, and that the save event names exactly those
 * blocks.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.WebInterface.Components;
using SolbeLor.Tools.Common.Events;
using Xunit;

namespace SolbeLor.Tests.WebInterface;

public sealed class ImportExportTests : IDisposable
{
    private readonly BunitContext context = WebSettings.CreateContext();

    public void Dispose() => context.Dispose();

    [Fact]
    public void ExportedSettingsFileImportsTheSelectedBlocks()
    {
        // Reset writes default settings to the file and reloads the process-wide copy, which the
        // section edits directly.
        var settings = WebSettings.Reset().CurrentSettings;
        settings.SystemSettingsConfiguration.DeviceName = "exported";
        settings.LedConfiguration.StatusLedColor = "#00FF00";
        settings.EthernetConfiguration.Ipv4Settings.Ip = "127.0.0.20";
        var section = context.Render<ImportExportSection>();

        section.Find("#importExportSectionExportButton").Click();
        // With loose JS interop the FileSave call is only recorded, so the file bytes and name are
        // taken from its two arguments.
        var (file, fileName) = ((byte[])context.JSInterop.Invocations["FileSave"].Single().Arguments[0]!, (string)context.JSInterop.Invocations["FileSave"].Single().Arguments[1]!);
        settings.SystemSettingsConfiguration.DeviceName = "changed";
        settings.LedConfiguration.StatusLedColor = "#0000FF";
        settings.EthernetConfiguration.Ipv4Settings.Ip = "127.0.0.30";
        section.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromBinary(file, fileName));
        // Subscribed before the import click so the save event cannot pass unseen.
        using var saveSettingsEvent = new GlobalSystemEvent<ConfigurationBlocks>(CommonBodeDefinitions.WebInterfaceSaveSettingsEventId);
        // TrySetResult ignores any later raise instead of throwing.
        var sent = new TaskCompletionSource<ConfigurationBlocks>();
        saveSettingsEvent.Raised += (_, blocks) => sent.TrySetResult(blocks);
        // System (with the LED), log and user settings are selected by default; Ethernet is not.
        section.WaitForElement("#importExportSectionImportSettingsButton").Click();

        Assert.Equal("exported", settings.SystemSettingsConfiguration.DeviceName);
        Assert.Equal("#00FF00", settings.LedConfiguration.StatusLedColor);
        // Ethernet was not selected, so its changed address stays.
        Assert.Equal("127.0.0.30", settings.EthernetConfiguration.Ipv4Settings.Ip);
        Assert.Equal("exported", SettingsContainer.Deserialize().SystemSettingsConfiguration.DeviceName);
        Assert.True(sent.Task.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal(ConfigurationBlocks.System | ConfigurationBlocks.Led | ConfigurationBlocks.Log, sent.Task.Result);
    }
}
