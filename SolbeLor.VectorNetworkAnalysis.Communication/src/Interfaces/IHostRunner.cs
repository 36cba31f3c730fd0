/*
 * Separates preparing the host, which receives the argument array, from running it, with both
 * steps as asynchronous calls.
 */
namespace SolbeLor.VectorNetworkAnalysis.Communication.Interfaces;
public interface IHostRunner
{
    Task PrepareHostAsync(string[] args);
    Task RunHostAsync();
}
