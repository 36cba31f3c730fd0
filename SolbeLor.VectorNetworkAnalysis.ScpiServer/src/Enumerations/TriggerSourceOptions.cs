/*
 * Trigger sources; Internal is zero and therefore the default value.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum TriggerSourceOptions
    {
        Internal,
        Bus,
        External        
    }
}
