/*
 * Collects the timing and retry values for connection checks, broken-connection recovery,
 * measurement hub start-up, SignalR and network discovery as internal int constants, so a change
 * here reaches every use in this assembly at the next build.
 */
namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

internal static class CommunicationConstants
{

    internal const int ClientConnectionCheckerTime = 10000;
    internal const int ServerConnectionCheckerTime = 1000;
    internal const int ServerConnectionRecoverBrokenConnectionTime = 1000;
    internal const int ServerConnectionRecoverBrokenConnectionRetries = 5;
    internal const int MeasurementHubInitializationCancellationTime = 15;
    //signal r
    internal const int SignalRHandshakeTimeout = 5000;
    internal const int SignalRKeepAliveInterval = 500;
    internal const int SignalRServerTimeout = 3000;
    internal const int SignalRClientTimeoutInterval = 10000;
    //network discovery
    internal const int UpdateKnownDevicesAsyncRetryInterval = 1000; // ms
    internal const int UpdateKnownDevicesAsyncRetries = 5; // times
    
}
