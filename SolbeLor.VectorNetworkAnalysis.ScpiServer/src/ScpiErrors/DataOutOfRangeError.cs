/*
 * Reports error -222 for data out of range, in the execution error category; passing the detail
 * "5" yields -222,"title;5" through the base Message().
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class DataOutOfRangeError : DeviceErrorOrEvent
{ 
    public DataOutOfRangeError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -222;

    public override string Description => ErrorTitles.DataOutOfRange;
}
