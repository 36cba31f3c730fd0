using SolbeLor.BaseCommon.Enumerations;

namespace SolbeLor.BaseMidLayer.Capabilities
{
    /// <summary>
    /// Required Bode device capabilities to process the multi mode (voltage/current gain thru)
    /// </summary>
    public static class MultiModeCapabilities
    {
        /// <summary>
        /// Required capabilities for the multi mode 
        /// </summary>
        public static class VoltageCurrentGain
        {
            /// <summary>
            /// Required capabilities for a measurement
            /// </summary>
            public const DeviceCapabilities
                RequiredCapabilities = DeviceCapabilities.AiAmp;
        }

        /// <summary>
        /// Required capabilities for the multi mode 
        /// </summary>
        public static class SeriesThru
        {
            /// <summary>
            /// Required capabilities for a measurement
            /// </summary>
            public const DeviceCapabilities
                RequiredCapabilities = DeviceCapabilities.BodeR | DeviceCapabilities.AiAf;
        }

        /// <summary>
        /// Required capabilities for the multi mode 
        /// </summary>
        public static class ShuntThru
        {
            /// <summary>
            /// Required capabilities for a measurement
            /// </summary>
            public const DeviceCapabilities
                RequiredCapabilities = DeviceCapabilities.BodeR | DeviceCapabilities.AiAf;
        }

        /// <summary>
        /// Required capabilities for the multi mode 
        /// </summary>
        public static class ShuntThruWithRs
        {
            /// <summary>
            /// Required capabilities for a measurement
            /// </summary>
            public const DeviceCapabilities
                RequiredCapabilities = DeviceCapabilities.BodeR | DeviceCapabilities.AiAf;
        }
    }
}
