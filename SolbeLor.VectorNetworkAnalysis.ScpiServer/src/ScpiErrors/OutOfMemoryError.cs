/*
 * Reports error -225 with the out of memory title in the execution error category; the detail "3"
 * would make Message() return -225,"title;3".
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class OutOfMemoryError : DeviceErrorOrEvent
{ 
    public OutOfMemoryError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -225;

    public override string Description => ErrorTitles.OutOfMemoryError;
}
