/*
 * Fixed flags for S11 measurement: attenuation can be set on both channels, gain on neither,
 * termination only on Ch2, and the Z0 nominal impedance can be set.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings
{
    public static class MeasurementS11
    {
        public static bool IsAttenuationSettableCh1 => true;

        public static bool IsAttenuationSettableCh2 => true;

        public static bool IsGainSettableCh1 => false;

        public static bool IsGainSettableCh2 => false;

        public static bool IsTerminationSettableCh1 => false;

        public static bool IsTerminationSettableCh2 => true;

        public static bool IsNominalImpedanceZ0Settable => true;
    }
}
