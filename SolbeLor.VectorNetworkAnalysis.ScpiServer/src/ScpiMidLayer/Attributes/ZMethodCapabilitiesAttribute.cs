namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Attributes;

/// <summary>
/// Defines the Z method preferences
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
class ZMethodCapabilitiesAttribute : Attribute { }
