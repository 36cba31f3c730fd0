/*
 * Checks HTTP Basic credentials for the "Dab" scheme against the stored password hash of the web
 * interface user configuration, which is read anew on each request. Success on either path, no
 * login required or matching credentials, yields the same principal named "admin". A challenge
 * adds a Basic realm header before the default handling.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// Authentication scheme "Dab" of the backup API (api/dab), used by programs rather than the
/// browser: HTTP Basic authentication with the user "admin" and the password of the web
/// interface. While the web interface asks for no login, requests pass without credentials.
/// </summary>
public class DabAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    Microsoft.Extensions.Logging.ILoggerFactory logger,
    UrlEncoder encoder,
    SettingsService settingsService)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    private const string User = "admin";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var userConfiguration = settingsService.CurrentSettings.UserConfiguration;
        if (!userConfiguration.IsLoginRequired)
        {
            return Task.FromResult(Success());
        }

        // A missing header or another scheme gives NoResult rather than Fail, so the request stays
        // unauthenticated and can be challenged.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) ||
            !"Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) || header.Parameter is null)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        string credentials;
        try
        {
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
        }
        catch (FormatException)
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid credentials."));
        }

        // The split is at the first colon, so the password may itself contain colons, e.g.
        // "admin:a:b" gives user "admin" and password "a:b". Without a colon the whole text is the
        // user and the password is empty.
        var separator = credentials.IndexOf(':');
        var user = separator < 0 ? credentials : credentials[..separator];
        var password = separator < 0 ? string.Empty : credentials[(separator + 1)..];
        // An empty stored hash rejects every password. Any result but Failed, including
        // SuccessRehashNeeded, is accepted.
        var valid = user == User && !string.IsNullOrEmpty(userConfiguration.Password) &&
                    new PasswordHasher<string>().VerifyHashedPassword(User, userConfiguration.Password, password) != PasswordVerificationResult.Failed;
        return Task.FromResult(valid ? Success() : AuthenticateResult.Fail("Invalid credentials."));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // Names the scheme as realm so that clients know to answer with Basic credentials.
        Response.Headers.WWWAuthenticate = $"Basic realm=\"{Scheme.Name}\"";
        return base.HandleChallengeAsync(properties);
    }

    private AuthenticateResult Success()
    {
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, User)], Scheme.Name);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }
}
