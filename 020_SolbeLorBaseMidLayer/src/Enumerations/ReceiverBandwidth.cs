namespace SolbeLor.BaseMidLayer.Enumerations {

    using AttributesNamespace = SolbeLor.BaseMidLayer.Attributes;
    using System.ComponentModel.DataAnnotations;
    using SolbeLor.BaseCommon.Enumerations;

    /// <summary>
    /// Each value is the bandwidth in millihertz, for example Hz1 = 1_000 is 1 Hz and kHz15 =
    /// 15_000_000 is 15 kHz. Because the values follow the bandwidth, comparing or sorting them
    /// orders the entries by bandwidth.
    /// </summary>
    public enum ReceiverBandwidth : int {
        /// <summary>
        /// The Display name is the text shown to users. SupportedDeviceGroup lists which device
        /// groups may offer this entry.
        /// </summary>
        [Display(Name = "1 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000 | DeviceGroup.BODE_6000_LIGHT_OTDR | DeviceGroup.BODE_6000_LIGHT)]
        Hz1 = 1_000,

        [Display(Name = "3 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000 | DeviceGroup.BODE_6000_LIGHT_OTDR | DeviceGroup.BODE_6000_LIGHT)]
        Hz3 = 3_000,

        [Display(Name = "10 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000 | DeviceGroup.BODE_6000_LIGHT_OTDR | DeviceGroup.BODE_6000_LIGHT)]
        Hz10 = 10_000,

        [Display(Name = "30 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000 | DeviceGroup.BODE_6000_LIGHT_OTDR | DeviceGroup.BODE_6000_LIGHT)]
        Hz30 = 30_000,

        [Display(Name = "100 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000 | DeviceGroup.BODE_6000_LIGHT_OTDR | DeviceGroup.BODE_6000_LIGHT)]
        Hz100 = 100_000,

        [Display(Name = "300 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000 | DeviceGroup.BODE_6000_LIGHT_OTDR | DeviceGroup.BODE_6000_LIGHT)]
        Hz300 = 300_000,

        [Display(Name = "1 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000 | DeviceGroup.BODE_6000_LIGHT_OTDR | DeviceGroup.BODE_6000_LIGHT)]
        kHz1 = 1_000_000,

        [Display(Name = "3 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000 | DeviceGroup.BODE_6000_LIGHT_OTDR | DeviceGroup.BODE_6000_LIGHT)]
        kHz3 = 3_000_000,

        [Display(Name = "5 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000 | DeviceGroup.BODE_6000_LIGHT_OTDR | DeviceGroup.BODE_6000_LIGHT)]
        kHz5 = 5_000_000,

        /// <summary>
        /// Only BODE_6000 supports 10 kHz and 15 kHz. The LIGHT variants stop at 5 kHz.
        /// </summary>
        [Display(Name = "10 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000)]
        kHz10 = 10_000_000,

        [Display(Name = "15 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.BODE_6000)]
        kHz15 = 15_000_000,
    }

}
