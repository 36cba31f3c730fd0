/*
 * Connection states, including an in-progress state and an error state.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum ConnectionStatus
    {
        Connected,
        NotConnected,
        IsConnecting,
        ConnectionError
    }
}
