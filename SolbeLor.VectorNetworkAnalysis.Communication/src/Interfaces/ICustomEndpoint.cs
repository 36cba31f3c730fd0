/*
 * Lets an implementer add its own endpoints to an ASP.NET Core WebApplication through
 * MapEndpoints.
 */
using Microsoft.AspNetCore.Builder;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Interfaces;

public interface ICustomEndpoint
{
    void MapEndpoints(WebApplication app);
}
