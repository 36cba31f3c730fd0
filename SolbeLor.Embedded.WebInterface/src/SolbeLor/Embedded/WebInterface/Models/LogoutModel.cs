using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.WebInterface.Models;

/// <summary>
/// Page model of /logout: signs the user out of the cookie scheme and goes to returnUrl (a local
/// address, else the login page).
/// </summary>
public class LogoutModel : PageModel
{
    public async Task<IActionResult> OnGetAsync(string returnUrl)
    {
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        Log.Write(() => "Logout", "WebInterface", LogLevel.Info, this);
        return LocalRedirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/");
    }
}
