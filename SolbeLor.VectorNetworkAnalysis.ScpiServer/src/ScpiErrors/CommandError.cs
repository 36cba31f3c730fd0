/*
 * Generic command error -100 in the command error category; the base class formats it as
 * -100,"title" and adds ";detail" only when the detail is non-empty.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class CommandError : DeviceErrorOrEvent
{ 
    public CommandError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.CommandError;

    public override int ErrorNumber => -100;

    public override string Description => ErrorTitles.CommandError;
}
