/*
 * Defines named service kinds, each pinned to an explicit integer value.
 */
using SolbeLor.VectorNetworkAnalysis.Communication;

namespace SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery.Services
{
    public enum ServiceTypes
    {
        Bode = 0,
        Http = 1,
        Https = 2,
        /// <summary>
        /// Values 3 through 9 are left unassigned.
        /// </summary>
        Scpi = 10,
    }
}
