using Blazorise;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.WebInterface.Helper;

namespace SolbeLor.Tests.WebInterface;

/// <summary>
/// The settings of the web interface for a test: default settings in the settings file (below
/// SOLBELOR_BOARD_ROOT), read again into the process-wide copy.
/// </summary>
internal static class WebSettings
{
    public static SettingsService Reset()
    {
        SettingsContainer.Serialize(new Settings());
        var settingsService = new SettingsService();
        settingsService.LoadSettingsFromFile();
        return settingsService;
    }

    /// <summary>
    /// A renderer with the services the program registers for the components; the browser's
    /// functions answer nothing.
    /// </summary>
    public static BunitContext CreateContext()
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddBlazorise(options => options.Immediate = false);
        context.Services.AddSingleton<IUpdateService, UpdateService>();
        context.Services.AddScoped<OverlayService>();
        context.Services.AddScoped<SettingsService>();
        return context;
    }
}
