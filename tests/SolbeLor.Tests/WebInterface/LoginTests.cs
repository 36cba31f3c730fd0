/*
 * Tests the login in two ways: it calls the login page model's OnPostAsync directly with an
 * authentication service that only records sign-ins, and it renders the Index component with bUnit
 * to drive the login form. The settings are reset first and given the hash of a known password for
 * "admin". A wrong password must redirect to "/" without a sign-in and must set a redirect
 * message. The right password must sign in once with a cookie scheme and redirect to /config. The
 * form must hand the password to a browser function rather than put it in the address.
 */
using System.Security.Claims;
using Bunit;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.DependencyInjection;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Embedded.WebInterface.Models;
using Xunit;

namespace SolbeLor.Tests.WebInterface;

public class LoginTests
{
    [Fact]
    public async Task LoginSignsInOnlyWithTheRightPasswordAndRedirects()
    {
        var userConfiguration = WebSettings.Reset().CurrentSettings.UserConfiguration;
        userConfiguration.IsFirstLogin = false;
        userConfiguration.IsLoginRequired = true;
        userConfiguration.Password = new PasswordHasher<string>().HashPassword("admin", "Abcdef1!");
        // HttpContext.SignInAsync takes IAuthenticationService from RequestServices, so the page's
        // sign-in lands in this recorder.
        var authentication = new RecordingAuthentication();
        var login = new LoginModel(new SettingsService())
        {
            PageContext = new PageContext
            {
                HttpContext = new DefaultHttpContext
                {
                    RequestServices = new ServiceCollection().AddSingleton<IAuthenticationService>(authentication).BuildServiceProvider()
                }
            }
        };

        // The password differs from the stored one only by the case of its first letter.
        var refused = await login.OnPostAsync("admin", "abcdef1!", false);

        Assert.Equal("/", Assert.IsType<LocalRedirectResult>(refused).Url);
        Assert.Empty(authentication.SignIns);
        // RedirectMessage is static, so the refused login must leave a message there for the page
        // it redirects to.
        Assert.False(string.IsNullOrEmpty(RedirectToLogin.RedirectMessage));

        // The true third argument comes back as IsPersistent on the sign-in properties.
        var accepted = await login.OnPostAsync("admin", "Abcdef1!", true);

        Assert.Equal("/config", Assert.IsType<LocalRedirectResult>(accepted).Url);
        var (scheme, user, properties) = Assert.Single(authentication.SignIns);
        Assert.Equal("Cookies", scheme);
        Assert.Equal("admin", user.Identity?.Name);
        Assert.True(user.Identity?.IsAuthenticated);
        Assert.True(properties?.IsPersistent);
    }

    [Fact]
    public void LoginFormPostsThePasswordAndLeavesTheAddressAsItIs()
    {
        var userConfiguration = WebSettings.Reset().CurrentSettings.UserConfiguration;
        userConfiguration.IsFirstLogin = true;
        userConfiguration.IsLoginRequired = true;
        // Loose JS interop records each browser call and returns default values, so PostLoginForm
        // can be found among the invocations afterwards.
        using var context = WebSettings.CreateContext();
        context.AddAuthorization();
        var page = context.Render<SolbeLor.Embedded.WebInterface.Pages.Index>();

        page.Find("#indexPasswordInput").Input("Abcdef1!");
        page.Find("#indexLoginButton").Click();

        // The password typed into the form must not appear anywhere in the current address.
        Assert.DoesNotContain("Abcdef1", context.Services.GetRequiredService<NavigationManager>().Uri);
        var post = Assert.Single(context.JSInterop.Invocations, invocation => invocation.Identifier == "PostLoginForm");
        // The form posts the user name "admin", the password and false.
        Assert.Equal(["admin", "Abcdef1!", false], post.Arguments);
    }

    /// <summary>
    /// Records the sign-ins of the page model.
    /// </summary>
    private sealed class RecordingAuthentication : IAuthenticationService
    {
        /// <summary>
        /// Each SignInAsync call adds one entry, so the test can check how many sign-ins happened
        /// and with which scheme, user and properties.
        /// </summary>
        public List<(string? Scheme, ClaimsPrincipal User, AuthenticationProperties? Properties)> SignIns { get; } = [];

        public Task SignInAsync(HttpContext context, string? scheme, ClaimsPrincipal principal, AuthenticationProperties? properties)
        {
            SignIns.Add((scheme, principal, properties));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The page only ever signs in, so any other call on the service throws and fails the test.
        /// </summary>
        public Task<AuthenticateResult> AuthenticateAsync(HttpContext context, string? scheme) => throw new NotSupportedException();

        public Task ChallengeAsync(HttpContext context, string? scheme, AuthenticationProperties? properties) => throw new NotSupportedException();

        public Task ForbidAsync(HttpContext context, string? scheme, AuthenticationProperties? properties) => throw new NotSupportedException();

        public Task SignOutAsync(HttpContext context, string? scheme, AuthenticationProperties? properties) => throw new NotSupportedException();
    }
}
