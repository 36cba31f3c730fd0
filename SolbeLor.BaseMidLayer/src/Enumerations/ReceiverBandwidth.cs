/*
 * Lists the receiver bandwidths as an int enum. Each primary member carries a Display text for the
 * user and a SupportedDeviceGroup tag that names the device group that may use it. The aliases
 * that follow reuse those values and repeat the Display text but carry no device group tag.
 */
namespace SolbeLor.BaseMidLayer.Enumerations {

    using AttributesNamespace = SolbeLor.BaseMidLayer.Attributes;
    using System.ComponentModel.DataAnnotations;
    using SolbeLor.BaseCommon.Enumerations;

    /// <summary>
    /// Values are in millihertz, so Hz3 = 3_000 is 3 Hz and kHz30 = 30_000_000 is 30 kHz. Dividing
    /// by 1000 gives hertz, and the int range ends near 2.1 MHz.
    /// </summary>
    public enum ReceiverBandwidth : int {
        [Display(Name = "1 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.All)]
        Hz1 = 1_000,

        [Display(Name = "3 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.All)]
        Hz3 = 3_000,

        [Display(Name = "10 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.All)]
        Hz10 = 10_000,

        [Display(Name = "30 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.All)]
        Hz30 = 30_000,

        [Display(Name = "100 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.All)]
        Hz100 = 100_000,

        [Display(Name = "300 Hz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.All)]
        Hz300 = 300_000,

        [Display(Name = "1 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.All)]
        kHz1 = 1_000_000,

        [Display(Name = "3 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.All)]
        kHz3 = 3_000_000,

        [Display(Name = "5 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.All)]
        kHz5 = 5_000_000,

        /// <summary>
        /// Only the Bode 500 supports 10 kHz and more. The Bode 100 stops at 5 kHz.
        /// </summary>
        [Display(Name = "10 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.Bode500)]
        kHz10 = 10_000_000,

        /// <summary>
        /// Like kHz10, this member is tagged with one device group instead of DeviceGroup.All. Only
        /// the three members from 10 kHz up carry this narrower tag.
        /// </summary>
        [Display(Name = "15 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.Bode500)]
        kHz15 = 15_000_000,

        [Display(Name = "30 kHz")]
        [AttributesNamespace.SupportedDeviceGroup(DeviceGroup.Bode500)]
        kHz30 = 30_000_000,

        // Other names of the same bandwidths, as the device families call them (the names count
        // the millihertz value in hertz: f3MHz is 3_000_000, that is 3 kHz).
        [Display(Name = "10 Hz")] f10kHz = Hz10,
        /// <summary>
        /// Aliases have no SupportedDeviceGroup attribute, so code that reads it has to use the
        /// field of the primary member. Because a value has several names, Enum.ToString or
        /// Enum.GetName may return any of them, and each alias therefore repeats its primary
        /// member's Display text. For example, kHz100 equals Hz100, which is 100_000 mHz, and it
        /// shows "100 Hz".
        /// </summary>
        [Display(Name = "100 Hz")] f100kHz = Hz100,
        [Display(Name = "100 Hz")] kHz100 = Hz100,
        [Display(Name = "100 Hz")] MHz01 = Hz100,
        [Display(Name = "300 Hz")] UpTo300kHz = Hz300,
        [Display(Name = "1 kHz")] UpTo1MHz = kHz1,
        [Display(Name = "1 kHz")] Is1MHz = kHz1,
        [Display(Name = "1 kHz")] BW1kHz = kHz1,
        [Display(Name = "3 kHz")] UpTo3MHz = kHz3,
        [Display(Name = "3 kHz")] Bandwidth3MHz = kHz3,
        [Display(Name = "3 kHz")] f3MHz = kHz3,
        [Display(Name = "5 kHz")] UpTo5MHz = kHz5,
        [Display(Name = "30 kHz")] UpTo30MHz = kHz30,
        [Display(Name = "30 kHz")] Hz30000000 = kHz30,
        [Display(Name = "1 Hz")] BW1000 = Hz1,
        [Display(Name = "3 Hz")] BW3000 = Hz3,
        [Display(Name = "10 Hz")] BW10000 = Hz10,
        [Display(Name = "30 Hz")] BW30000 = Hz30,
        [Display(Name = "100 Hz")] BW100000 = Hz100,
        [Display(Name = "300 Hz")] BW300000 = Hz300,
        [Display(Name = "1 kHz")] BW1000000 = kHz1,
        [Display(Name = "3 kHz")] BW3000000 = kHz3,
        [Display(Name = "5 kHz")] BW5000000 = kHz5,
        [Display(Name = "10 Hz")] BandwidthFactor10 = Hz10,
    }

}
