/*
 * Reports error -103 for an invalid separator in the command error category; any non-empty detail
 * is joined to the title with a semicolon.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class InvalidSeparator : DeviceErrorOrEvent
{ 
    public InvalidSeparator(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.CommandError;

    public override int ErrorNumber => -103;

    public override string Description => ErrorTitles.InvalidSeparator;
}
