/*
 * Describes the _https._tcp service on the given port; its TXT properties carry only txtversion,
 * set to this assembly's version.
 */
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery.Services;

public class HttpsService : ServiceBase
{
    public HttpsService(ushort port, IVnaDevice device) : base(device, ServiceTypes.Https,
        DiscoveryConstants.HttpsServiceName, port, new Dictionary<string, string>
        {
            { DiscoveryConstants.TxtVersion, CommonExtensions.GetAssemblyVersion().ToString() }
        }.AsReadOnly())
    {
    }
}
