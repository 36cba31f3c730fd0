/*
 * Power modes, either a fixed value or a list; Fixed is the default.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum PowerModes
    {
        Fixed,
        List
    }
}
