/*
 * Reports event -500 with the power-on title under the power-on event category, so it goes through
 * the same Message() formatting as the error classes.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class PowerOnEvent : DeviceErrorOrEvent
{ 
    public PowerOnEvent(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.PowerOnEvent;

    public override int ErrorNumber => -500;

    public override string Description => ErrorTitles.PowerOn;
}
