/*
 * Fixed flags for S21 measurement; they differ from MeasurementS11 in that gain can be set on Ch2
 * and Z0 cannot, while attenuation and termination match.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings
{
    public static class MeasurementS21
    {
        public static bool IsAttenuationSettableCh1 => true;

        public static bool IsAttenuationSettableCh2 => true;

        public static bool IsGainSettableCh1 => false;

        public static bool IsGainSettableCh2 => true;

        public static bool IsTerminationSettableCh1 => false;

        public static bool IsTerminationSettableCh2 => true;

        public static bool IsNominalImpedanceZ0Settable => false;
    }
}
