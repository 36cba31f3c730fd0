/*
 * Reports error -220, the general parameter error, in the execution error category; the more
 * specific parameter errors -224, -109 and -108 have their own classes.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class ParameterError : DeviceErrorOrEvent
{ 
    public ParameterError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -220;

    public override string Description => ErrorTitles.ParameterError;
}
