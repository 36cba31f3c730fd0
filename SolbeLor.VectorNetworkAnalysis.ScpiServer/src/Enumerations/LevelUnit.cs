/*
 * Internal level units with explicit values; Vpp is zero and therefore the default.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    internal enum LevelUnit
    {
        Vpp = 0x00,
        Vrms = 0x01,
        dBm = 0x02
    }
}
