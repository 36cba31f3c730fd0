/*
 * Reports positive, device-dependent error number 100 for a failed file read; the detail defaults
 * to null, which the base Message() treats like empty, so no semicolon is added.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class FailedReadingFile : DeviceErrorOrEvent
{ 
    public FailedReadingFile(string failedWritingFileInformation = null) : base(failedWritingFileInformation)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.DeviceDependentError;

    public override int ErrorNumber => 100;

    public override string Description => ErrorTitles.FailedReadingFile;
}
