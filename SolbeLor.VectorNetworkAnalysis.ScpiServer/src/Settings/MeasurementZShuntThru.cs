/*
 * Fixed flags for Z shunt-thru measurement, with the same values as MeasurementZSeriesThru:
 * attenuation on both channels and Ch2 termination are the only inputs that can be set.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings
{
    public static class MeasurementZShuntThru
    {
        public static bool IsAttenuationSettableCh1 => true;

        public static bool IsAttenuationSettableCh2 => true;

        public static bool IsGainSettableCh1 => false;

        public static bool IsGainSettableCh2 => false;

        public static bool IsTerminationSettableCh1 => false;

        public static bool IsTerminationSettableCh2 => true;

        public static bool IsNominalImpedanceZ0Settable => false;
    }
}
