/*
 * Four error kinds followed by two event kinds, numbered zero to five.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum ErrorOrEvents
    {
        QueryError,
        DeviceDependentError,
        ExecutionError,
        CommandError,
        OperationCompleteEvent,
        PowerOnEvent
    }
}
