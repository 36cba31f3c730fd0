using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

/// <summary>
/// Reports error number -224 with the illegal parameter title, in the execution error category, plus
/// optional detail.
/// </summary>
public class ParameterIllegalError : DeviceErrorOrEvent
{ 
    public ParameterIllegalError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -224;

    public override string Description => ErrorTitles.ParameterIllegal;
}
