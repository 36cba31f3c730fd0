/*
 * Data transmission formats; Ascii has value zero, so it is the default.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum DataTransmissionFormats
    {
        Ascii,
        Real,
        Real32
    }
}
