/*
 * Reports error -108 for a parameter that is not allowed, in the command error category; optional
 * detail follows the title after a semicolon.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class ParameterNotAllowedError : DeviceErrorOrEvent
{ 
    public ParameterNotAllowedError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.CommandError;

    public override int ErrorNumber => -108;

    public override string Description => ErrorTitles.ParameterNotAllowed;
}
