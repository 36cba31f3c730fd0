/*
 * Fixed flags for Z reflection measurement: attenuation on both channels is the only input that
 * can be set, while gain, termination and Z0 nominal impedance cannot.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings
{
    public static class MeasurementZReflection
    {
        public static bool IsAttenuationSettableCh1 => true;

        public static bool IsAttenuationSettableCh2 => true;

        public static bool IsGainSettableCh1 => false;

        public static bool IsGainSettableCh2 => false;

        public static bool IsTerminationSettableCh1 => false;

        /// <summary>
        /// Unlike the S11, S21 and Z thru classes, Ch2 termination cannot be set here.
        /// </summary>
        public static bool IsTerminationSettableCh2 => false;

        public static bool IsNominalImpedanceZ0Settable => false;
    }
}
