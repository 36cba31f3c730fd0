using Microsoft.AspNetCore.Components;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// Rendered instead of a page the user may not see: goes to the login page, which shows
/// <see cref="RedirectMessage"/> once.
/// </summary>
public class RedirectToLogin : ComponentBase
{
    /// <summary>
    /// Message for the login page; it reads and clears it.
    /// </summary>
    public static string? RedirectMessage { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            RedirectMessage = Authentication.LoginRequired;
            NavigationManager.NavigateTo("/");
        }
    }
}
