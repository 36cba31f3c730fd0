/*
 * Wraps the base host so that one caller-supplied object of type TParameter becomes a DI
 * singleton. If that object also implements ICustomEndpoint, it adds its own routes after the base
 * configuration runs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Hosting
{
    public class Host<TParameter> : Host where TParameter : class
    {
        public TParameter Parameter { get; }

        public Host(string address, int port, TParameter parameter) : base(address, port)
        {
            Parameter = parameter;
        }

        protected override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);

            // A null parameter is not registered, so TParameter cannot be resolved from the
            // container; the gap is only logged.
            if (Parameter != null)
            {
                services.AddSingleton<TParameter>(Parameter);
            }
            else
            {
                Log.Write(() => $"{nameof(Parameter)} = {Parameter}", "Generic", LogLevel.Error);
            }
        }

        protected override void Configure(WebApplication app)
        {
            base.Configure(app);

            // This runs after base.Configure, so the parameter's endpoints are added on top of the
            // base host's configuration.
            if (Parameter is ICustomEndpoint customEndpoint)
            {
                customEndpoint.MapEndpoints(app);
            }
        }
    }
}
