/*
 * Selectable measurement parameters. Most members carry a ParameterCapabilities attribute whose
 * DeviceCapabilities value is written as a numeric cast.
 */
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Attributes;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    public enum MeasurementParameters
    {
        [ParameterCapabilities((DeviceCapabilities)7)]
        S11,

        [ParameterCapabilities((DeviceCapabilities)7)]
        S21,

        [ParameterCapabilities((DeviceCapabilities)1)]
        GainPhase,
        
        [ParameterCapabilities((DeviceCapabilities)1)]
        Ch1,

        [ParameterCapabilities((DeviceCapabilities)1)]
        Ch2,

        /// <summary>
        /// Z is tagged with ZMethodCapabilities, which takes no argument, instead of
        /// ParameterCapabilities.
        /// </summary>
        [ZMethodCapabilities]
        Z,

        [ParameterCapabilities((DeviceCapabilities)1)]
        R,

        [ParameterCapabilities((DeviceCapabilities)1)]
        T,

        [ParameterCapabilities((DeviceCapabilities)16777216)]
        Auxiliary,
        
        /// <summary>
        /// From this member on, no member carries a capability attribute.
        /// </summary>
        Calibrate,
        
        Engine,

        EngineReadReceiverBoardStatus,

        EngineWriteReceiverBoardStatus
    }
}
