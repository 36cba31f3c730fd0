/*
 * String constants that name demo-device and device-under-test files and folders: a directory and
 * base name for each, a file extension per Bode model and per DUT kind, a serial-number prefix,
 * and a not-connected DUT name.
 */
namespace SolbeLor.DemoDevice
{
    public static class CommonDemoDeviceDefinitions
    {
        public const string DemoDeviceName = "DemoDevice";
        public const string DemoDeviceDirectory = "DemoDevices";

        public const string DemoDeviceFlashSerialNumberStart = "DEMO";

        /// <summary>
        /// Bode100DemoDeviceConfiguration.FileExtension returns this value, so changing it also
        /// changes that configuration's file extension.
        /// </summary>
        public const string Bode100DemoDeviceExtension = ".Bode100";
        public const string Bode500DemoDeviceExtension = ".Bode500";

        public const string DuTName = "DUT";
        public const string DuTDirectory = "DUTs";

        public const string OnePortDuTExtension = ".OnePortDUT";
        public const string TwoPortDuTExtension = ".TwoPortDUT";
        public const string VoltageGainDuTExtension = ".VoltageGainDUT";

        public const string NotConnectedDuT = "NotConnected";
    }
}
