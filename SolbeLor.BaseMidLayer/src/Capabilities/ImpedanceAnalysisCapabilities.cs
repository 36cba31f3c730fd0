using SolbeLor.BaseCommon.Enumerations;

namespace SolbeLor.BaseMidLayer.Capabilities
{
    /// <summary>
    /// Required Bode device capabilities to process the impedance analysis modes
    /// </summary>
    public static class ImpedanceAnalysisCapabilities
    {
        /// <summary>
        /// Required capabilities for the impedance one-port
        /// </summary>
        public static class OnePort
        {
            /// <summary>
            /// Required capabilities for a measurement
            /// </summary>
            public const DeviceCapabilities
                RequiredCapabilities = DeviceCapabilities.BodeR | DeviceCapabilities.BodeZ;
        }

        /// <summary>
        /// Required capabilities for the external bridge
        /// </summary>
        public static class ExternalBridge
        {
            /// <summary>
            /// Required capabilities for a measurement
            /// </summary>
            public const DeviceCapabilities
                RequiredCapabilities = DeviceCapabilities.AiAmp;
        }

        /// <summary>
        /// Required capabilities for the impedance adapter
        /// </summary>
        public static class ImpedanceAdapter
        {
            /// <summary>
            /// Required capabilities for a measurement
            /// </summary>
            public const DeviceCapabilities
                RequiredCapabilities = DeviceCapabilities.AiAmp;
        }
    }
}
