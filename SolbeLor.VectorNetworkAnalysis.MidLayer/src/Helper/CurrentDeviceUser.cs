/*
 * Serializable holder that pairs a device serial number with a current user string.
 */
namespace SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;

[Serializable]
public class CurrentDeviceUser
{
    public string SerialNumber { get; set; }
    public string CurrentUser { get; set; }

    public CurrentDeviceUser() { }
}
