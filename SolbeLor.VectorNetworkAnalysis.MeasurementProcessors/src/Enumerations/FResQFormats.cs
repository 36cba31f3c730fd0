/*
 * Flags that reuse the Magnitude, PhaseDegree and Real bit values of DisplayFormat, so casts
 * between the two enums match.
 */
namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Enumerations;

[Flags]
public enum FResQFormats
{
    Magnitude = 0b0000_0000_0000_0000_0000_0000_0000_0001,
    Phase = 0b0000_0000_0000_0000_0000_0000_0000_0100,
    Real = 0b0000_0000_0000_0000_0000_0001_0000_0000
}
