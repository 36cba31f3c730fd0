/*
 * Reports error -257 for a file name error in the execution error category; its detail defaults to
 * null, which formats the same as an empty string.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class FileNameError : DeviceErrorOrEvent 
{ 
    public FileNameError(string errorInformation = null) : base(errorInformation)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -257;

    public override string Description => ErrorTitles.FileNameError;
}
