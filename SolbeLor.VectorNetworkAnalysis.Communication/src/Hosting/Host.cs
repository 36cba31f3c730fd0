/*
 * Runs a Kestrel web application on one address and port that can be started, stopped and started
 * again. Each start throws away any earlier application and builds a new one in CreateHost, which
 * calls the virtual ConfigureServices and Configure hooks so subclasses can add services and
 * endpoints. The isRunning flag is shared by the start, stop and dispose paths, so repeated starts
 * or stops do nothing. The transport security setting decides whether listeners use TLS with a
 * self-signed certificate.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Hosting;

/// <summary>
/// Owns one Kestrel web application that is built afresh on each start after being stopped.
/// </summary>
public class Host : IDisposable, IAsyncDisposable
{

    #region Member fields

    /// <summary>
    /// Null until the first start; after StopAsync it still holds the stopped application until the
    /// next start or dispose.
    /// </summary>
    private WebApplication? host;

    /// <summary>
    /// Set as soon as the start call is issued, so StartAsync counts as running before its task
    /// completes.
    /// </summary>
    private bool isRunning = false;

    #endregion

    #region Public methods
    public string Address { get; }

    public int Port { get; }

    /// <summary>
    /// Address must be "*" or an IP literal; anything else only fails when CreateHost parses it at
    /// start.
    /// </summary>
    public Host(string address, int port)
    {
        Address = address;
        Port = port;
    }

    ~Host()
    {
        // The finalizer path stops the server with a 10 ms timeout but does not dispose the
        // application.
        Dispose(false);
    }

    public void Start()
    {
        if (isRunning)
            return;

        // A host left from an earlier StopAsync cannot start its server again, so it is disposed and
        // built anew.
        (host as IDisposable)?.Dispose();
        host = CreateHost();
        host.Start();
        isRunning = true;
    }

    public Task StartAsync()
    {
        if (isRunning)
            return Task.CompletedTask;

        (host as IDisposable)?.Dispose();
        host = CreateHost();
        var task = host.StartAsync();
        isRunning = true;
        return task;
    }

    public Task StopAsync()
    {
        if (!isRunning)
            return Task.CompletedTask;

        // In-flight requests get up to three seconds; the flag is cleared before the returned task
        // finishes.
        var task = host!.StopAsync(TimeSpan.FromSeconds(3));
        isRunning = false;
        return task;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    public async ValueTask DisposeAsync()
    {
        await DisposeCoreAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    #endregion

    #region Protected methods

    protected virtual void Dispose(bool disposing)
    {
        // Blocks until the stop finishes: three seconds when called from Dispose, 10 ms from the
        // finalizer.
        if (isRunning)
            host!.StopAsync(disposing ? TimeSpan.FromSeconds(3) : TimeSpan.FromMilliseconds(10)).Wait();
        if (disposing)
            (host as IDisposable)?.Dispose();
        isRunning = false;
    }

    protected virtual async Task DisposeCoreAsync()
    {
        if (isRunning)
            await host!.StopAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        // Also disposes a stopped application left over from an earlier StopAsync.
        if (host != null)
            await host.DisposeAsync().ConfigureAwait(false);
        isRunning = false;
    }


    protected virtual void ConfigureServices(IServiceCollection services)
    {
        // Configure applies this policy by the name "Everything", which allows any origin, method
        // and header.
        services.AddCors(o =>
            o.AddPolicy(
                "Everything",
                p => { p.AllowAnyHeader().AllowAnyMethod().AllowAnyOrigin(); }));
        services.AddRouting();
    }

    protected virtual void Configure(WebApplication app)
    {
        app.UseCors("Everything");
        app.UseRouting();
        // Redirection is added only when the setting is exactly Https, while the TLS check in
        // CreateHost tests for anything other than Http.
        if (Embedded.Helper.Configuration.Helper.DefaultSettingsDefinition.TransportSecurity == TransportSecurity.Https)
            app.UseHttpsRedirection();
        // Replies with "OK @", the UTC time in sortable format, and the caller's IP in brackets.
        app.MapGet("health-check",
            context => context.Response.WriteAsync($"OK @ {DateTime.UtcNow:s} [{context.Connection.RemoteIpAddress}]"));
    }
    #endregion

    #region Private methods

    private WebApplication CreateHost()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrel(serverOptions =>
        {
            // "*" listens on every address, any other address on that one only.
            Action<ListenOptions> configureListen = options =>
            {
                // Every listener gets a certificate from CertificateHelper unless transport
                // security is plain Http.
                if (Embedded.Helper.Configuration.Helper.DefaultSettingsDefinition.TransportSecurity != TransportSecurity.Http)
                    options.UseHttps(CertificateHelper.GetSelfSignedCertificate());
            };
            if (Address == "*")
                serverOptions.ListenAnyIP(Port, configureListen);
            else
                serverOptions.Listen(System.Net.IPAddress.Parse(Address), Port, configureListen);
            // Client certificates are not checked for revocation.
            serverOptions.ConfigureHttpsDefaults(o => o.CheckCertificateRevocation = false);
        });
        // Compares numeric values, so a message passes when its LogLevel number is at least that
        // of Log.Level.
        builder.Logging.AddFilter(logLevel => (int)logLevel >= (int)Log.Level);
        // Replaces the default host lifetime service with HostLifetime.
        builder.Services.AddSingleton<IHostLifetime, HostLifetime>();
        ConfigureServices(builder.Services);
        var host = builder.Build();
        // Middleware and endpoints can only be added to the built application, so Configure runs
        // after Build.
        Configure(host);
        return host;
    }
    #endregion
}
