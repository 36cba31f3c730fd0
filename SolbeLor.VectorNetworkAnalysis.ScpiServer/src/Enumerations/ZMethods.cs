/*
 * Impedance measurement methods. Each member carries a ParameterCapabilities attribute whose
 * DeviceCapabilities value is written as a numeric cast, and the last four members share the value
 * 1.
 */
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Attributes;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum ZMethods
    {
        [ParameterCapabilities((DeviceCapabilities)6)]
        P1Reflection,

        /// <summary>
        /// ShuntThru and SeriesThru carry the same capability value.
        /// </summary>
        [ParameterCapabilities((DeviceCapabilities)259)]
        ShuntThru,

        [ParameterCapabilities((DeviceCapabilities)259)]
        SeriesThru,

        [ParameterCapabilities((DeviceCapabilities)1)]
        S11ExternalCoupler,        

        [ParameterCapabilities((DeviceCapabilities)1)]
        ExternalBridge,

        [ParameterCapabilities((DeviceCapabilities)1)]
        ImpedanceAdapter,

        [ParameterCapabilities((DeviceCapabilities)1)]
        VoltageCurrentGain
    }
}
