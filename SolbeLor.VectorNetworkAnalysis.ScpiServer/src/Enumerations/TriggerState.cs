/*
 * Trigger states, running from idle through waiting to action.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum TriggerState
    {
        Idle,
        WaitForTrigger,
        Action,        
    }
}
