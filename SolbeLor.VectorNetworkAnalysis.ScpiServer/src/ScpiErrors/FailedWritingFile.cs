/*
 * Reports positive error number 101 for a failed file write in the device-dependent category; a
 * null or empty detail yields 101,"title", and any other detail yields 101,"title;detail".
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class FailedWritingFile : DeviceErrorOrEvent
{ 
    public FailedWritingFile(string failedWritingFileInformation = null) : base(failedWritingFileInformation)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.DeviceDependentError;

    public override int ErrorNumber => 101;

    public override string Description => ErrorTitles.FailedWritingFile;
}
