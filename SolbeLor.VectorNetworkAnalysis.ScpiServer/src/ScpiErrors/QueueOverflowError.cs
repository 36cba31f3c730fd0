/*
 * Reports error -350 for a queue overflow in the device-dependent category; the detail defaults to
 * an empty string, so by default no semicolon appears in the message.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class QueueOverflowError : DeviceErrorOrEvent
{ 
    public QueueOverflowError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.DeviceDependentError;

    public override int ErrorNumber => -350;

    public override string Description => ErrorTitles.QueueOverflow;
}
