/*
 * Formats for presenting results, ranging from log magnitude and phase through the Smith forms to
 * two auxiliary readings. Values are implicit and start at zero.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum ResultsFormats
    {
        MagnitudeLogarithmic,
        Phase,
        UnwrappedPhase,
        GroupDelayTime,
        MagnitudeLinear,
        Real,
        Imaginary,
        StandingWaveRatio,
        SmithLinear,
        SmithLogarithmic,
        SmithComplex,
        SmithImpedance,
        SmithAdmittance,
        AuxiliarySupplyVoltage,
        AuxiliaryGroundLoop
    }

    
}
