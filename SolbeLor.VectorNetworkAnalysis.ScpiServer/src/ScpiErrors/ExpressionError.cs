/*
 * Reports error -170 in the command error category, using the execution error title as its
 * description; an empty detail leaves only the number and the quoted title.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class ExpressionError : DeviceErrorOrEvent
{ 
    public ExpressionError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.CommandError;

    public override int ErrorNumber => -170;

    public override string Description => ErrorTitles.ExecutionError;
}
