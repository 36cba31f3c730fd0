/*
 * Reports error -104, a data type error, in the command error category rather than the execution
 * category; detail text is optional and follows a semicolon when given.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class DataTypeError : DeviceErrorOrEvent
{ 
    public DataTypeError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.CommandError;

    public override int ErrorNumber => -104;

    public override string Description => ErrorTitles.DataTypeError;
}
