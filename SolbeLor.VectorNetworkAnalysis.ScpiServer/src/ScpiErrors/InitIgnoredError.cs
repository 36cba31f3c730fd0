using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

/// <summary>
/// Reports error number -213 with the init ignored title, in the execution error category, plus
/// optional detail.
/// </summary>
public class InitIgnoredError : DeviceErrorOrEvent 
{ 
    public InitIgnoredError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -213;

    public override string Description => ErrorTitles.InitIgnored;
}
