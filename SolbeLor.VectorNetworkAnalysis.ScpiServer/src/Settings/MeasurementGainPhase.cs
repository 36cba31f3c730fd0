/*
 * Fixed flags for which inputs can be changed in gain/phase measurement; every per-channel flag
 * returns true, and only the Z0 nominal impedance flag returns false.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings
{
    public static class MeasurementGainPhase
    {
        public static bool IsAttenuationSettableCh1 => true;

        public static bool IsAttenuationSettableCh2 => true;

        public static bool IsGainSettableCh1 => true;

        public static bool IsGainSettableCh2 => true;

        public static bool IsTerminationSettableCh1 => true;

        public static bool IsTerminationSettableCh2 => true;

        public static bool IsNominalImpedanceZ0Settable => false;
    }
}
