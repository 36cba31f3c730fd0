/*
 * Demo-device configuration for the Bode100 model, giving its product ID, the matching device type
 * and its configuration file extension.
 */
using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.DemoDevice.DemoDevices.Configurations
{
    public class Bode100DemoDeviceConfiguration : DemoDeviceConfigurationBase
    {
        private const uint Bode100ProductID = 53264u;

        /// <summary>
        /// Cast from the same constant as ProductID, so the two stay consistent.
        /// </summary>
        public override DeviceType DeviceType => (DeviceType)Bode100ProductID;

        public override string ConfigurationFileExtension { get { return FileExtension; } }

        public override uint ProductID { get; } = Bode100ProductID;

        internal static string FileExtension { get { return CommonDemoDeviceDefinitions.Bode100DemoDeviceExtension; } }
    }
}
