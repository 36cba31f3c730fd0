using Blazorise;
using Microsoft.AspNetCore.Components;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// Has the system configuration reboot the device, and loads the page again once the web
/// interface answers after the reboot.
/// </summary>
public class RebootHelper(NavigationManager navigationManager, INotificationService notificationService)
{
    /// <summary>
    /// Time the device takes at least to go down.
    /// </summary>
    private static readonly TimeSpan ShutdownTime = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Tells the user, raises WEBINTERFACE_REBOOT_DEVICE, then asks the web interface until it
    /// answers and loads the start page from it.
    /// </summary>
    public async Task ExecuteRebootAsync()
    {
        await notificationService.Info(Configuration.RebootOverlay, string.Format(Configuration.RebootDevice, Embedded.Helper.DeviceInformation.GetBoardDeviceTypeFriendlyName()));
        Log.Write(() => LogMessages.LogInfo_RebootingDevice, "WebInterface", LogLevel.Info, this);
        new GlobalSystemEvent(CommonBodeDefinitions.WebInterfaceRebootDeviceResetEventId).Raise();

        await Task.Delay(ShutdownTime);
        // The device's own certificate may be self-signed; only its answer counts here.
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
        {
            Timeout = PollInterval
        };
        while (true)
        {
            try
            {
                await client.GetAsync(navigationManager.BaseUri);
                break;
            }
            catch (Exception exp) when (exp is HttpRequestException or TaskCanceledException)
            {
                await Task.Delay(PollInterval);
            }
        }

        navigationManager.NavigateTo("/", forceLoad: true);
    }
}
