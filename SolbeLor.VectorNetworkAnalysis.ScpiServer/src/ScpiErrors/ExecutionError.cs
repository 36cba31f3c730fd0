using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

/// <summary>
/// Reports error number -200 with the execution error title, in the execution error category; extra
/// text follows a semicolon.
/// </summary>
public class ExecutionError : DeviceErrorOrEvent
{ 
    public ExecutionError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -200;

    public override string Description => ErrorTitles.ExecutionError;
}
