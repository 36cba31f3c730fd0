/*
 * Trigger types Immediate, Single and Ieee, numbered zero to two.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum TriggerType
    {
        Immediate,
        Single,
        Ieee      
    }
}
