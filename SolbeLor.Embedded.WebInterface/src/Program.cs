/*
 * Starts the device's web interface. It sets up logging that follows system-wide log setting
 * changes and reads the stored settings once. Their transport security mode decides which Kestrel
 * ports open, whether HTTP is redirected to HTTPS, and the auth cookie name. Cookie
 * authentication, a "Dab" scheme, a "CheckLogin" policy, Blazorise, server-side Blazor and app
 * services are registered before the pipeline is built. While the app runs, a global event reloads
 * settings through a fresh DI scope.
 */
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using Blazorise;
using Blazorise.Bootstrap5;
using Blazorise.Icons.FontAwesome;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.CookiePolicy;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Primitives;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using Logging = SolbeLor.Embedded.Helper.Logging;
using LogLevel = SolbeLor.Tools.Common.Logging.LogLevel;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using DeviceInformation = SolbeLor.Embedded.Helper.DeviceInformation;

internal class Program
{
    private static void Main(string[] args)
    {
        Logging.SetupLogger(CommonBodeDefinitions.WebInterfaceLogFileName);
        var systemLogSettingsChangedEvent = new GlobalSystemEvent<LogSettings>(CommonBodeDefinitions.SystemLogSettingsChangedEventId);
        // Re-applies logger settings whenever another process raises the global log settings
        // event, so log changes take effect without restarting the web interface.
        systemLogSettingsChangedEvent.Raised += (_, settings) => Logging.UpdateLoggerSettings(settings, CommonBodeDefinitions.WebInterfaceLogFileName);
        Log.Write(() => string.Format(Configuration.StartingWebInterface, DeviceInformation.GetBoardDeviceTypeFriendlyName()), "WebInterface", LogLevel.Information);

        // This snapshot fixes the listening ports, the HTTPS redirect and the cookie name for the
        // life of this process. Later changes to TransportSecurity do not alter them until a
        // restart.
        var currentSettings = SettingsContainer.Deserialize();

        //Do this early in startup, needed by IWebHostBuilder builder.WebHost.UseKestrel
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions()
            {
                ContentRootPath = CommonBodeDefinitions.WebContentRootPath,
                WebRootPath = CommonBodeDefinitions.WebRootFolder,
                Args = args
            }
        );
        // Add services to the container.
        builder.WebHost.UseKestrel(serverOptions =>
        {
            // The HTTP port opens for InsecureHttp and SecurePreferHttps, while SecureOnly skips
            // it. So SecurePreferHttps opens both ports, and SecureOnly opens only the HTTPS port.
            if (currentSettings.WebInterfaceSettings.TransportSecurity is TransportSecurity.InsecureHttp or TransportSecurity.SecurePreferHttps)
            {
                serverOptions.ListenAnyIP(CommonBodeDefinitions.WebInterfaceHttpPort, options =>
                {
                });
            }

            if (currentSettings.WebInterfaceSettings.TransportSecurity is TransportSecurity.SecureOnly
                or TransportSecurity.SecurePreferHttps)
            {
                // A single certificate object is loaded and then shared by the HTTPS listener and
                // the Kestrel HTTPS defaults.
                System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = CertificateHelper.GetCertificate();

                serverOptions.ListenAnyIP(CommonBodeDefinitions.WebInterfaceHttpsPort, options =>
                {
                    options.UseHttps(certificate);
                });

                serverOptions.ConfigureHttpsDefaults(options => { options.ServerCertificate = certificate; });
            }
        });
            
        // Persisting the data protection keys to a folder keeps auth cookies decryptable after a
        // restart. Otherwise the keys would live only in memory and every login would be lost.
        builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(CommonBodeDefinitions.WebKeyFolder));
        builder.Services.Configure<CookiePolicyOptions>(options =>
        {
            // This lambda determines whether user consent for non-essential cookies is needed for a given request.
            options.CheckConsentNeeded = _ => true;
            options.MinimumSameSitePolicy = SameSiteMode.None;
        });

        // //Authentication (and cookie setup)
        builder.Services.AddAuthentication(options =>
            {
                options.DefaultScheme = "Cookies";
                options.DefaultChallengeScheme = "Cookies";
            })
            //https://learn.microsoft.com/en-us/aspnet/core/security/authentication/cookie?view=aspnetcore-8.0
            .AddCookie(options =>
            {
                // The mode is part of the cookie name. For example, SecureOnly gives
                // "BodeAuth_SecureOnly", so a cookie issued under one mode is not picked up under
                // another.
                options.Cookie.Name = $"BodeAuth_{currentSettings.WebInterfaceSettings.TransportSecurity}";
            })
            .AddScheme<AuthenticationSchemeOptions, DabAuthenticationHandler>("Dab", null);

        //Authorization
        builder.Services.AddAuthorization(options =>
        {
            // Each evaluation builds a new SettingsService rather than using the startup snapshot.
            // The policy passes when login is not required, or when any identity named "admin" is
            // authenticated.
            options.AddPolicy("CheckLogin", policy => policy.RequireAssertion(context => 
                !new SettingsService().CurrentSettings.UserConfiguration.IsLoginRequired ||
                context.User.Identities.FirstOrDefault(i => i is { Name: "admin", IsAuthenticated: true}) != null
                )); //User is authenticated if logged in
        });
            
        
         builder.Services.AddBlazorise(options =>
         {
             options.Immediate = false;
         })
             .AddBootstrap5Providers()
             .AddFontAwesomeIcons();
        builder.Services.AddRazorPages();
        // DetailedErrors sends full exception details for circuit failures to the browser.
        builder.Services.AddServerSideBlazor().AddCircuitOptions(o => { o.DetailedErrors = true; });
        // UpdateService is one shared instance for the whole app. OverlayService and
        // SettingsService get one instance per scope.
        builder.Services.AddSingleton<IUpdateService, UpdateService>();
        builder.Services.AddScoped<OverlayService>();
        builder.Services.AddScoped<SettingsService>();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<HttpContextAccessor>();
        builder.Services.AddHttpClient();
        builder.Services.AddScoped<HttpClient>();

        //Build app
        var app = builder.Build();

        // Configure the HTTP request pipeline.
        if (app.Environment.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            app.UseExceptionHandler("/Error");
        }

        Log.Write(() => $"Web Interface Transport Security is: {currentSettings.WebInterfaceSettings.TransportSecurity}", "WebInterface", LogLevel.Debug, null, null, null, null);
        // SecurePreferHttps redirects plain HTTP to HTTPS; SecureOnly opens no HTTP port to
        // redirect.
        if (currentSettings.WebInterfaceSettings.TransportSecurity == TransportSecurity.SecurePreferHttps)
        {
            app.UseHttpsRedirection();
        }

        app.UseStaticFiles(); //static files (js, css, images, etc)
        // Routing runs before the cookie policy, authentication and authorization, so the endpoint
        // and its metadata are known when they run. Authentication must come before authorization
        // so that policies such as CheckLogin see the signed-in user.
        app.UseRouting();
        app.UseCookiePolicy();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllerRoute(name: "default", pattern: "{controller=Home}/{action=Index}/{id?}");

        app.MapBlazorHub();
        // Any path not matched by a controller route, static file or the Blazor hub is served the
        // _Host page, which starts the Blazor app.
        app.MapFallbackToPage("/_Host");

        Log.Write(() => "ContentRootPath: " + builder.Environment.ContentRootPath, "WebInterface", LogLevel.Information);
        Log.Write(() => "WebRootPath: " + builder.Environment.WebRootPath, "WebInterface", LogLevel.Information);

        // This call needs the built service provider, so it can only run after Build. It hands the
        // singleton update service to LoadSettingsHelper.
        LoadSettingsHelper.Init(app.Services.GetService<IUpdateService>());

        var loadSettingsEvent = new GlobalSystemEvent<ConfigurationBlocks>(CommonBodeDefinitions.WebInterfaceLoadSettingsEventId);
        loadSettingsEvent.Raised += (_, blocks) =>
        {
            // The handler runs outside any request, so it creates its own scope to resolve the
            // scoped SettingsService. The scope is disposed when the handler returns.
            using var scope = app.Services.CreateScope();
            SettingsService? settingsService = scope.ServiceProvider.GetService<SettingsService>();
            settingsService?.LoadSettingsFromFile();
            // Change handling runs only after the file has been reloaded, so it sees the new
            // settings.
            LoadSettingsHelper.HandleSettingsChanged();
        };

        // Blocks until the host shuts down.
        app.Run();
    }
}
