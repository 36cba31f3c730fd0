/*
 * Reports SCPI error -340 with the calibration title in the device-dependent category; Message()
 * renders it as -340,"title", or as -340,"title;info" when detail text is given.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class CalibrationError : DeviceErrorOrEvent
{ 
    public CalibrationError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.DeviceDependentError;

    public override int ErrorNumber => -340;

    public override string Description => ErrorTitles.CalibrationError;
}
