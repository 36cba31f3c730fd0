using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.DemoDevice.DemoDevices.Configurations
{
    /// <summary>
    /// Settings of a simulated device, stored as XML in the demo devices folder under its serial
    /// number and <see cref="ConfigurationFileExtension"/>.
    /// </summary>
    public abstract class DemoDeviceConfigurationBase : IDemoDeviceConfiguration
    {
        public string SerialNumber { get; set; }

        public abstract uint ProductID { get; }

        public string Name { get; set; }

        /// <summary>
        /// Amplitude of the noise added to every sample value.
        /// </summary>
        public double NoiseLevel { get; set; }

        public string DutConfigurationId { get; set; }

        public abstract DeviceType DeviceType { get; }

        public bool SimulateRealDeviceSpeed { get; set; }

        public abstract string ConfigurationFileExtension { get; }

        public override bool Equals(object obj)
        {
            return obj is DemoDeviceConfigurationBase other && other.GetType() == GetType() &&
                   other.SerialNumber == SerialNumber && other.Name == Name && other.NoiseLevel.Equals(NoiseLevel) &&
                   other.DutConfigurationId == DutConfigurationId && other.SimulateRealDeviceSpeed == SimulateRealDeviceSpeed;
        }

        public override int GetHashCode() => HashCode.Combine(GetType(), SerialNumber, Name, NoiseLevel, DutConfigurationId, SimulateRealDeviceSpeed);
    }
}
