/*
 * Reports error -113 for an undefined header, in the command error category; with no detail,
 * Message() returns just -113 followed by the quoted title.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class HeaderUndefinedError : DeviceErrorOrEvent
{ 
    public HeaderUndefinedError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.CommandError;

    public override int ErrorNumber => -113;

    public override string Description => ErrorTitles.HeaderUndefined;
}
