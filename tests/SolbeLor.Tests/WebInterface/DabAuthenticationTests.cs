/*
 * Builds a web app on an in-memory test server with cookie authentication as the default, adds the
 * "Dab" scheme and the controllers from DabController's assembly, and calls the backup API with
 * Basic credentials. The settings are reset first and given the hash of a known password for
 * "admin". A request with no credentials or with the wrong password gets 401, and the right
 * password returns a zip. An upload of signed archives whose settings fail validation must then
 * get 422.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.WebInterface.Controller;
using SolbeLor.Embedded.WebInterface.Helper;
using Xunit;

namespace SolbeLor.Tests.WebInterface;

public class DabAuthenticationTests
{
    [Fact]
    public async Task BackupApiRefusesRequestsWithoutTheCredentials()
    {
        var userConfiguration = WebSettings.Reset().CurrentSettings.UserConfiguration;
        userConfiguration.IsFirstLogin = false;
        userConfiguration.IsLoginRequired = true;
        // PasswordHasher hashes the password together with the user name; the requests below are
        // checked against this hash.
        userConfiguration.Password = new PasswordHasher<string>().HashPassword("admin", "Abcdef1!");
        // The authentication and routing of the program, on a test server.
        var builder = WebApplication.CreateBuilder();
        // The test server serves requests in memory, and GetTestClient sends requests to it
        // without a network.
        builder.WebHost.UseTestServer();
        builder.Services.AddAuthentication(options =>
            {
                options.DefaultScheme = "Cookies";
                options.DefaultChallengeScheme = "Cookies";
            })
            .AddCookie()
            .AddScheme<AuthenticationSchemeOptions, DabAuthenticationHandler>("Dab", null);
        builder.Services.AddAuthorization();
        builder.Services.AddRazorPages().AddApplicationPart(typeof(DabController).Assembly);
        builder.Services.AddScoped<SettingsService>();
        // Routing must come before authentication and authorization in the pipeline, so that the
        // endpoint is known when the request is authorized.
        await using var app = builder.Build();
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllerRoute(name: "default", pattern: "{controller=Home}/{action=Index}/{id?}");
        await app.StartAsync();
        var client = app.GetTestClient();

        var anonymous = await client.GetAsync("/api/dab/settings");
        // The password differs from the stored one only by the case of its first letter, so the
        // check must be case-sensitive.
        var wrong = await client.SendAsync(Request("admin:abcdef1!"));
        var right = await client.SendAsync(Request("admin:Abcdef1!"));

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        // A refused request without credentials must challenge with exactly one Basic scheme.
        Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.Single().Scheme);
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
        Assert.Equal("application/zip", right.Content.Headers.ContentType?.MediaType);

        // A signed settings archive whose settings fail validation is refused, not reported as applied.
        var folder = Directory.CreateTempSubdirectory("solbelor-dab-").FullName;
        // An empty settings element is written as the settings file. The file and its folder are
        // each signed and zipped, so the upload passes as a signed archive but its settings fail
        // validation.
        File.WriteAllText(Path.Combine(folder, CommonBodeDefinitions.DeviceSettingsFileName), "<Settings />");
        var upload = Request("admin:Abcdef1!");
        upload.Method = HttpMethod.Post;
        upload.RequestUri = new Uri("/api/dab", UriKind.Relative);
        upload.Content = JsonContent.Create(new DabData
        {
            SettingsData = SettingsFileHelper.SignAndZipFileOrFolder(Path.Combine(folder, CommonBodeDefinitions.DeviceSettingsFileName), "settings.zip")!.ToArray(),
            UserData = SettingsFileHelper.SignAndZipFileOrFolder(folder, "userdata.zip")!.ToArray()
        });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.SendAsync(upload)).StatusCode);
    }

    /// <summary>
    /// A Basic header carries "user:password" encoded as UTF-8 bytes and then as Base64.
    /// </summary>
    private static HttpRequestMessage Request(string credentials) => new(HttpMethod.Get, "/api/dab/settings")
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials))) }
    };
}
