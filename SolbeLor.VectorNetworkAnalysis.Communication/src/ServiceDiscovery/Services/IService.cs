/*
 * Describes a network service advertised for an IVnaDevice, with its service type, name,
 * addresses, port and read-only string properties, plus calls to advertise, announce and
 * unadvertise it.
 */
using SolbeLor.BaseMidLayer.Interfaces;
using System.Collections.ObjectModel;
using System.Net;

namespace SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery.Services;

public interface IService
{
    IVnaDevice Device { get; }
    ServiceTypes ServiceType { get; }
    string ServiceName { get; }
    IPAddress[] IPAddresses { get; }
    ushort Port { get; }
    ReadOnlyDictionary<string, string> ServiceProperties { get; }
    void Advertise();
    void Announce();
    void Unadvertise();
}
