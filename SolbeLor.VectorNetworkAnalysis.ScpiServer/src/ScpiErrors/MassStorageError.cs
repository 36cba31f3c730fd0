/*
 * Reports error -250 for a mass storage error, classed as device-dependent rather than as an
 * execution error; the detail defaults to null and is then left out of the message.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class MassStorageError : DeviceErrorOrEvent
{ 
    public MassStorageError( string errorInformation=null) : base(errorInformation)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.DeviceDependentError;

    public override int ErrorNumber => -250;

    public override string Description => ErrorTitles.MassStorageError;
}
