/*
 * Renders the whole settings page with bUnit, edits it through element ids and the save-all
 * button, and checks both the settings file and the blocks sent with the save event. The
 * constructor writes default settings, replaces the sections that do not edit settings with stubs
 * and collects every save event in sent, which WaitForSent and the invalid-input test read.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.WebInterface.Components;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Embedded.WebInterface.Pages;
using SolbeLor.Embedded.WebInterface.Shared;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using Xunit;

namespace SolbeLor.Tests.WebInterface;

/// <summary>
/// "Save all" of the settings page, with the sections that edit settings; the others (status,
/// files, device control, navigation) are left out.
/// </summary>
public sealed class SaveAllTests : IDisposable
{
    private readonly BunitContext context = WebSettings.CreateContext();
    private readonly GlobalSystemEvent<ConfigurationBlocks> saveSettingsEvent = new(CommonBodeDefinitions.WebInterfaceSaveSettingsEventId);
    /// <summary>
    /// Filled by the event handler and read by the test, both under a lock on the list itself.
    /// </summary>
    private readonly List<ConfigurationBlocks> sent = [];

    public SaveAllTests()
    {
        WebSettings.Reset();
        Type[] leftOut = [typeof(NavMenu), typeof(Header), typeof(DashboardSection), typeof(ImportExportSection), typeof(UploadSection),
            typeof(SystemStatusSection), typeof(ResetAndRestartSection), typeof(AnchorNavigation)];
        // Each listed component type is rendered as a stub, so only the sections that edit
        // settings stay live.
        context.ComponentFactories.AddStub(type => leftOut.Contains(type));

        saveSettingsEvent.Raised += (_, blocks) =>
        {
            lock (sent)
            {
                sent.Add(blocks);
            }
        };
    }

    public void Dispose()
    {
        saveSettingsEvent.Dispose();
        context.Dispose();
    }

    [Fact]
    public void StaticIpv6ModeShowsTheEditableAddressInputs()
    {
        var page = context.Render<SettingsConfiguration>();

        page.Find("#eth0-ipv6-ModeSelectId").Change("Static");

        // Visibility is told by the d-none class on the parent: after Static the address input
        // shows and the watch field hides.
        Assert.DoesNotContain("d-none", page.Find("#eth0-ipv6-AddressInputId").ParentElement!.ClassName);
        Assert.Contains("d-none", page.Find("#eth0-ipv6-AddressWatchId").ParentElement!.ClassName);
    }

    [Fact]
    public void SaveAllWritesTheChangedSettingsAndSendsTheirBlocks()
    {
        var page = context.Render<SettingsConfiguration>();

        page.Find("#systemSettingsSectionNameInput").Change("bode-lab");
        page.Find("#colorSectionPreset-Red").Click();
        page.Find("button.btn-save-all").Click();

        var saved = SettingsContainer.Deserialize();
        Assert.Equal("bode-lab", saved.SystemSettingsConfiguration.DeviceName);
        Assert.Equal("#FF0000", saved.LedConfiguration.StatusLedColor);
        var blocks = WaitForSent();
        Assert.True(blocks.HasFlag(ConfigurationBlocks.System), blocks.ToString());
        Assert.True(blocks.HasFlag(ConfigurationBlocks.Led), blocks.ToString());
        // HasFlag with the combined value needs all four of Ethernet, Usb, Log and ScpiRunner set,
        // so save-all sends those blocks too, not only the edited ones.
        Assert.True(blocks.HasFlag(ConfigurationBlocks.Ethernet | ConfigurationBlocks.Usb | ConfigurationBlocks.Log | ConfigurationBlocks.ScpiRunner), blocks.ToString());
    }

    [Fact]
    public void SecondSaveAllAfterTheReloadWritesTheEditsOfTheNewSettings()
    {
        var page = context.Render<SettingsConfiguration>();
        page.Find("#logSettingsSection-systemConfiguration-LogSection select").Change("Debug");
        // After the log level change the save-all bar is visible.
        Assert.DoesNotContain("d-none", page.Find("nav.navbar-save-all").ParentElement!.ClassName);
        page.Find("button.btn-save-all").Click();
        // The reload on WEBINTERFACE_LOAD_SETTINGS that follows every save (Program).
        new SettingsService().LoadSettingsFromFile();
        LoadSettingsHelper.Init(context.Services.GetRequiredService<IUpdateService>());
        LoadSettingsHelper.HandleSettingsChanged();

        // These edits follow the reload, so they land in the newly loaded settings; the saved file
        // must still keep the earlier Debug level.
        page.Find("#eth0-ipv4-ModeSelectId").Change("Static");
        page.Find("#eth0-ipv4-AddressInputId").Change("192.168.10.20");
        page.Find("#eth0-ipv4-SubnetMaskInputId").Change("255.255.255.0");
        page.Find("#eth0-ipv4-DefaultGatewayInputId").Change("192.168.10.1");
        page.Find("button.btn-save-all").Click();

        var saved = SettingsContainer.Deserialize();
        Assert.Equal(LogLevel.Debug, saved.LogConfiguration[CommonBodeDefinitions.SystemConfigurationLogName].LogLevel);
        Assert.Equal(InterfaceModeIpv4.Static, saved.EthernetConfiguration.Ipv4Settings.Mode);
        Assert.Equal("192.168.10.20", saved.EthernetConfiguration.Ipv4Settings.Ip);
    }

    [Fact]
    public void LogLevelDropDownListsEachLevelByItsName()
    {
        var page = context.Render<SettingsConfiguration>();

        var options = page.FindAll("#logSettingsSection-systemConfiguration-LogSection option").Select(option => option.TextContent);
        // The six options appear in this order with these labels.
        Assert.Equal(["Verbose", "Debug", "Info", "Warning", "Error", "Critical"], options);
    }

    [Fact]
    public void SaveAllWritesNothingWhileAFieldIsNotValid()
    {
        var page = context.Render<SettingsConfiguration>();

        // Spaces make the device name invalid, so the save is refused: the file keeps its old
        // name, the input gets is-invalid, and no event comes within 500 ms.
        page.Find("#systemSettingsSectionNameInput").Change("no spaces allowed");
        page.Find("button.btn-save-all").Click();

        Assert.NotEqual("no spaces allowed", SettingsContainer.Deserialize().SystemSettingsConfiguration.DeviceName);
        Assert.Contains("is-invalid", page.Find("#systemSettingsSectionNameInput").ClassName);
        Thread.Sleep(500);
        lock (sent)
        {
            Assert.Empty(sent);
        }
    }

    private ConfigurationBlocks WaitForSent()
    {
        // Polls up to 100 times with 50 ms pauses, about 5 s; Assert.Single also fails when more
        // than one save event arrived.
        for (var wait = 0; wait < 100; wait++)
        {
            lock (sent)
            {
                if (sent.Count > 0)
                {
                    return Assert.Single(sent);
                }
            }

            Thread.Sleep(50);
        }

        throw new TimeoutException("WEBINTERFACE_SAVE_SETTINGS was not raised");
    }
}
