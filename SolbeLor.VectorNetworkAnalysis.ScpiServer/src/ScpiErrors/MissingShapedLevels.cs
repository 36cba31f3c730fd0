/*
 * Reports positive error number 200 with the shaped level error title in the device-dependent
 * category; the default null detail produces 200,"title" with no semicolon.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class MissingShapedLevels : DeviceErrorOrEvent
{ 
    public MissingShapedLevels( string shapedLevelMismatchInformation=null) : base( shapedLevelMismatchInformation)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.DeviceDependentError;

    public override int ErrorNumber => 200;

    public override string Description => ErrorTitles.ShapedLevelError;
}
