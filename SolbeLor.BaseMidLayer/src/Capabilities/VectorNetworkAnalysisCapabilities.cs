using SolbeLor.BaseCommon.Enumerations;

namespace SolbeLor.BaseMidLayer.Capabilities
{
    /// <summary>
    /// Required Bode device capabilities to process the vector network analysis modes 
    /// </summary>
    public static class VectorNetworkAnalysisCapabilities
    {
        /// <summary>
        /// Required capabilities for the transmission reflection measurement 
        /// </summary>
        public static class TransmissionReflection
        {
            /// <summary>
            /// Required capabilities for a measurement
            /// </summary>
            public const DeviceCapabilities
                RequiredCapabilities = DeviceCapabilities.AiAmp | DeviceCapabilities.DualChannel;
        }

        /// <summary>
        /// Required capabilities for the gain/phase measurement
        /// </summary>
        public static class GainPhase
        {
            /// <summary>
            /// Required capabilities for a measurement
            /// </summary>
            public const DeviceCapabilities
                RequiredCapabilities = DeviceCapabilities.AiAmp;
        }

        /// <summary>
        /// Required capabilities for the external coupler measurement
        /// </summary>
        public static class ReflectionWithExternalCoupler
        {
            /// <summary>
            /// Required capabilities for a measurement
            /// </summary>
            public const DeviceCapabilities
                RequiredCapabilities = DeviceCapabilities.AiAmp;
        }
    }
}
