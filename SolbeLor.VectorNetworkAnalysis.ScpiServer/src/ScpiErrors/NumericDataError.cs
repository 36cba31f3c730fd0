/*
 * Reports error -120, a numeric data error, in the command error category; detail text, when
 * given, follows the title after a semicolon within the quotes.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class NumericDataError : DeviceErrorOrEvent
{ 
    public NumericDataError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.CommandError;

    public override int ErrorNumber => -120;

    public override string Description => ErrorTitles.NumericDataError;
}
