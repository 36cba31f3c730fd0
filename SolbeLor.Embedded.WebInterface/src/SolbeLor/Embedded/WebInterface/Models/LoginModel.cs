using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.WebInterface.Models;

/// <summary>
/// Page model of /login, to which the login form and the password page post the password as a form
/// (site.js PostLoginForm, with the antiforgery token of the page). The only user is "admin"; its
/// password is stored as a hash in the user configuration.
/// </summary>
public class LoginModel(SettingsService settingsService) : PageModel
{
    /// <summary>
    /// Signs the user in with the cookie scheme (kept over the browser session when rememberMe is
    /// set) and goes to the configuration page when the password matches the stored hash; else
    /// back to the login page with a message. At the first login no password is set yet: the user
    /// is signed in and sent to the password page to set one.
    /// </summary>
    public async Task<IActionResult> OnPostAsync(string paramUsername, string paramPassword, bool rememberMe)
    {
        var userConfiguration = settingsService.CurrentSettings.UserConfiguration;
        var passwordMatches = paramUsername == "admin" &&
                              (userConfiguration.IsFirstLogin ||
                               !string.IsNullOrEmpty(userConfiguration.Password) &&
                               new PasswordHasher<string>().VerifyHashedPassword(paramUsername, userConfiguration.Password, paramPassword ?? string.Empty) !=
                               PasswordVerificationResult.Failed);
        if (!passwordMatches)
        {
            Log.Write(() => Authentication.LoginFailed, "WebInterface", LogLevel.Warning, this);
            RedirectToLogin.RedirectMessage = Authentication.LoginFailed;
            return LocalRedirect("/");
        }

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, paramUsername)], CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity),
            new AuthenticationProperties { IsPersistent = rememberMe });
        Log.Write(() => "Login of " + paramUsername, "WebInterface", LogLevel.Info, this);
        return LocalRedirect(userConfiguration.IsFirstLogin ? "/register" : "/config");
    }
}
