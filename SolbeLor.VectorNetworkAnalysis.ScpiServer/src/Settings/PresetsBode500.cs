/*
 * Takes every Bode100 preset unchanged and adds no members of its own.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings
{
    public class PresetsBode500 : PresetsBode100
    {
    }
}
