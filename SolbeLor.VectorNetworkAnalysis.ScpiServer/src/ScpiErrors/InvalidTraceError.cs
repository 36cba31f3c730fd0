/*
 * Reports error -202 for an invalid trace index in the execution error category; like the channel
 * error, it is internal to this assembly.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

internal class InvalidTraceError : DeviceErrorOrEvent
{ 
    public InvalidTraceError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -202;

    public override string Description => ErrorTitles.InvalidTraceIndex;
}
