/*
 * Reports error -300 in the device-dependent category, with its description taken from the
 * execution error title string; extra detail is appended after a semicolon when it is non-empty.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class DeviceSpecificError : DeviceErrorOrEvent
{ 
    public DeviceSpecificError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.DeviceDependentError;

    public override int ErrorNumber => -300;

    public override string Description => ErrorTitles.ExecutionError;
}
