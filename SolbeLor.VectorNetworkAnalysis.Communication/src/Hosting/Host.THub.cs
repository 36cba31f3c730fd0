using System.Net;
using System.Net.Http;
using MessagePack;
using MessagePack.Resolvers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

using SolbeLor.VectorNetworkAnalysis.Communication.Formatter;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Hosting
{
    /// <summary>
    /// Host of one SignalR hub, reached at "/{HubUrl}" with the MessagePack protocol, and the client
    /// side of the same hub.
    /// </summary>
    public class Host<THub, TParameter> : Host<TParameter> where THub : Hub where TParameter : class
    {
        /// <summary>
        /// The path of the hub: the name of the hub class.
        /// </summary>
        public static string HubUrl => typeof(THub).Name;

        /// <summary>
        /// Adds services of the caller (for example the TPM of the device) to those of the host.
        /// </summary>
        public Action<IServiceCollection>? OnConfigureServices { get; set; }

        public Host(string address, int port, TParameter parameter) : base(address, port, parameter)
        {
        }

        /// <summary>
        /// Stops the host; the name of the exit event of a device host ends with it.
        /// </summary>
        public Task Exit() => StopAsync();

        /// <summary>
        /// A connection to the hub of a device, not yet started. The server certificate is checked as
        /// the device information requests check it.
        /// </summary>
        public static HubConnection GetHubConnection(IPAddress ipAddress, int port, string schema, bool autoReconnect = false)
        {
            var builder = new HubConnectionBuilder()
                .WithUrl($"{schema}://{new IPEndPoint(ipAddress, port)}/{HubUrl}", options =>
                {
                    options.HttpMessageHandlerFactory = handler =>
                    {
                        if (handler is HttpClientHandler clientHandler)
                            clientHandler.ServerCertificateCustomValidationCallback = CertificateValidation.ServerCertificateCustomValidationCallback;
                        return handler;
                    };
                    options.WebSocketConfiguration = webSocket =>
                        webSocket.RemoteCertificateValidationCallback = (_, certificate, chain, errors) =>
                            CertificateValidation.ServerCertificateCustomValidationCallback(null!, certificate == null ? null : new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate), chain, errors);
                })
                .AddMessagePackProtocol(options => options.SerializerOptions = SerializerOptions);

            if (autoReconnect)
                builder.WithAutomaticReconnect();

            var connection = builder.Build();
            connection.ServerTimeout = TimeSpan.FromMilliseconds(CommunicationConstants.SignalRServerTimeout);
            connection.KeepAliveInterval = TimeSpan.FromMilliseconds(CommunicationConstants.SignalRKeepAliveInterval);
            return connection;
        }

        protected override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);

            services.AddSignalR(options =>
                {
                    options.HandshakeTimeout = TimeSpan.FromMilliseconds(CommunicationConstants.SignalRHandshakeTimeout);
                    options.KeepAliveInterval = TimeSpan.FromMilliseconds(CommunicationConstants.SignalRKeepAliveInterval);
                    options.ClientTimeoutInterval = TimeSpan.FromMilliseconds(CommunicationConstants.SignalRClientTimeoutInterval);
                    options.MaximumReceiveMessageSize = null;
                })
                .AddMessagePackProtocol(options => options.SerializerOptions = SerializerOptions);

            OnConfigureServices?.Invoke(services);
        }

        protected override void Configure(WebApplication app)
        {
            base.Configure(app);

            app.MapHub<THub>($"/{HubUrl}");
        }

        /// <summary>
        /// The device configurations travel with their type (<see cref="ReadOnlyDeviceConfigurationFormatterResolver"/>),
        /// everything else contractless.
        /// </summary>
        private static MessagePackSerializerOptions SerializerOptions { get; } =
            MessagePackSerializerOptions.Standard.WithResolver(CompositeResolver.Create(
                ReadOnlyDeviceConfigurationFormatterResolver.Instance,
                ContractlessStandardResolver.Instance));
    }
}
