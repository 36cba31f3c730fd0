namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings
{
    /// <summary>
    /// Contains common definitions which are valid for all SCPI related implementations and used for general initalization of SCPI settings.
    /// </summary>
    internal static class CommonDefinitions
    {
        /// <summary>
        /// Defines the maximum number of channels which is supported via SCPI
        /// </summary>
        public static readonly int MaximumSupportedChannels = 1;

        /// <summary>
        /// Defines the maximum number of traces which is supported via SCPI
        /// </summary>
        public static readonly int MaximumSupportedTraces = 1;

        /// <summary>
        /// Defines the maximum number of calibration kits which is supported via SCPI
        /// </summary>
        public static readonly int MaximumSupportedCalibrationKits = 1;
    }
}
