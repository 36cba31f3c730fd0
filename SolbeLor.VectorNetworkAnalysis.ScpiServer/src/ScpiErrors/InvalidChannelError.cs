/*
 * Reports error -201 for an invalid channel index in the execution error category; because the
 * class is internal, only code in this assembly can create it.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

internal class InvalidChannelError : DeviceErrorOrEvent
{ 
    public InvalidChannelError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -201;

    public override string Description => ErrorTitles.InvalidChannelIndex;
}
