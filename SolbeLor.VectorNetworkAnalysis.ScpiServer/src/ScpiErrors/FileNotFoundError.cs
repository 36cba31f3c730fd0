/*
 * Reports error -256 when a file is not found, in the execution error category; any text passed as
 * detail appears after a semicolon inside the quotes.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class FileNotFoundError : DeviceErrorOrEvent
{
    public FileNotFoundError(string fileNotFoundInformation = null) : base(fileNotFoundInformation)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.ExecutionError;

    public override int ErrorNumber => -256;

    public override string Description => ErrorTitles.FileNotFoundError;
}
