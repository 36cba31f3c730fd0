/*
 * Serializable payload that carries a device serial number together with a DeviceStatus value.
 */
using SolbeLor.BaseCommon.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;

[Serializable]
public class DeviceStatusChangedEventArgs
{
    public string SerialNumber { get; set; }
    public DeviceStatus DeviceStatus { get; set; }
}
