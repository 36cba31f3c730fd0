/*
 * Reports error -221 for conflicting settings in the execution error category; the detail "x"
 * would make Message() return -221,"title;x" as one quoted string.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class SettingsConflictError : DeviceErrorOrEvent
{ 
    public SettingsConflictError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -221;

    public override string Description => ErrorTitles.SettingsConflict;
}
