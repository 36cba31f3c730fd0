/*
 * Calibration choices a caller can select: open, short, load and thru.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum CalibrationOptions
    {
        Open,
        Short,
        Load,
        Thru
    }
}
