using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

/// <summary>
/// Reports error number -240 with the analyzer title, in the execution error category; extra text is
/// appended after a semicolon.
/// </summary>
public class AnalyzerError : DeviceErrorOrEvent
{ 
    public AnalyzerError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -240;

    public override string Description => ErrorTitles.AnalyzerError;
}
