/*
 * Declares the contract for a simulated device. It carries a demo configuration, is linked to a
 * demo manager and to a device under test, and produces samples from a command definition instead
 * of reading hardware.
 */
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Logging;
using System.Buffers;

namespace SolbeLor.BaseEngine.Engine.Interfaces
{
    /// <summary>
    /// The configuration parameter is covariant. A demo device with a more specific configuration
    /// can therefore be stored as IDemoDevice&lt;IDemoDeviceConfiguration&gt;, as the manager's
    /// AvailableDevices dictionary does.
    /// </summary>
    internal interface IDemoDevice<out TDeviceConfiguration> : IDevice
        where TDeviceConfiguration : IDemoDeviceConfiguration
    {
        IDemoDeviceManager DemoDeviceManager { get; set; }

        TDeviceConfiguration DeviceConfiguration { get; }

        IDeviceUnderTest<IDutConfiguration> DeviceUnderTest { get; set; }

        DeviceConnectionType Connection { get; }

        bool IsPowerOn { get; set; }

        Sample[] GenerateSamples(ICommandDefinition commandDefinition);

        void UpdateDeviceConfiguration(IDemoDeviceConfiguration deviceConfiguration);

        void SaveDevice();

        void RemoveDeviceConfiguration();
    }

    /// <summary>
    /// A simulated device that its engine opens like a real one.
    /// </summary>
    internal interface IDemoDevice<out TDeviceConfiguration, in TDevice> : IDemoDevice<TDeviceConfiguration>, IDevice<TDevice>
        where TDeviceConfiguration : IDemoDeviceConfiguration
        where TDevice : class, IDevice<TDevice>
    {
    }
}
