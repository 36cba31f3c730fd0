/*
 * An event rather than an error: reports -800 with the operation complete title under its own
 * operation-complete category, formatted by the same Message() as the errors.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class OperationCompleteEvent : DeviceErrorOrEvent
{ 
    public OperationCompleteEvent(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.OperationCompleteEvent;

    public override int ErrorNumber => -800;

    public override string Description => ErrorTitles.OperationComplete;
}
