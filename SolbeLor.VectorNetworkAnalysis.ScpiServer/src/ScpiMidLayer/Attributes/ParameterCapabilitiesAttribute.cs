using SolbeLor.BaseCommon.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Attributes;

/// <summary>
/// Parameter Capabilities attribute
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
class ParameterCapabilitiesAttribute : Attribute
{
    /// <summary>
    /// Capabilities property
    /// </summary>
    public DeviceCapabilities Capabilities { get; }
    
    /// <summary>
    /// Consructor
    /// </summary>
    /// <param name="capabilities">The supported capabilities</param>
    public ParameterCapabilitiesAttribute(DeviceCapabilities capabilities)
    {
        // Stores the capability set given to the attribute; the value is fixed when the field is
        // annotated and cannot change afterwards.
        Capabilities = capabilities;
    }
}
