/*
 * Reports positive error number 514 with the not-allowed title in the device-dependent category;
 * its detail defaults to null, which formats the same as an empty string.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
public class NotAllowedError : DeviceErrorOrEvent
{ 
    public NotAllowedError(string deviceDependentInfo = null) : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.DeviceDependentError;

    public override int ErrorNumber => 514;

    public override string Description => ErrorTitles.NotAllowed;
}
