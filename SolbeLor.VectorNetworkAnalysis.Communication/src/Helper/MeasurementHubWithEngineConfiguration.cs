/*
 * Extends the session configuration with a device and a cancellation source for reading data. Its
 * endpoint mapping registers RemoteEngineHub at the URL that Host supplies for that hub.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Connections;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.VectorNetworkAnalysis.Communication.Hosting;
using SolbeLor.VectorNetworkAnalysis.Communication.Hubs;
using SolbeLor.VectorNetworkAnalysis.Communication.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

internal class MeasurementHubWithEngineConfiguration: MeasurementHubConfiguration, ICustomEndpoint
{
    public IEmbeddedDevice Device { get; set; }
    public CancellationTokenSource ReadDataCancellationTokenSource { get; set; }

    public void MapEndpoints(WebApplication app)
    {
        app.MapHub<RemoteEngineHub>($"/{Host<RemoteEngineHub, object>.HubUrl}", options =>
        {
            // Limits the server-side buffer for incoming data per connection to 524288 bytes,
            // which is 512 KiB.
            options.ApplicationMaxBufferSize = 524288L;
        });
    }
}
