/*
 * Reports error -109 for a missing parameter in the command error category, unlike the -220
 * parameter error, which is classed as an execution error.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class ParameterMissingError : DeviceErrorOrEvent
{ 
    public ParameterMissingError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.CommandError;

    public override int ErrorNumber => -109;

    public override string Description => ErrorTitles.ParameterMissing;
}
