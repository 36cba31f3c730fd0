namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

/// <summary>
/// The messages the management hub sends to the clients registered for device events.
/// </summary>
public static class DeviceEvents
{
    /// <summary>
    /// A device was locked: serial number and current user.
    /// </summary>
    public static string DeviceLocked => nameof(DeviceLocked);

    /// <summary>
    /// A device was released: serial number.
    /// </summary>
    public static string DeviceUnlocked => nameof(DeviceUnlocked);

    /// <summary>
    /// The settings of the device were saved; its information may have changed.
    /// </summary>
    public static string DeviceInfoChanged => nameof(DeviceInfoChanged);
}
