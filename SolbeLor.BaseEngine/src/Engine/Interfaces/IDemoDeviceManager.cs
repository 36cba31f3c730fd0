using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.BaseEngine.Engine.Interfaces;

/// <summary>
/// Loads and holds simulated devices and test objects from the demo device folder.
/// </summary>
internal interface IDemoDeviceManager
{
    /// <summary>
    /// Demo device folder paths
    /// </summary>
    string DemoDeviceFolderPath { get; }

    /// <summary>
    /// Load the demo device configuration for the serial number from the <see cref="DemoDeviceFolderPath"/>
    /// </summary>
    /// <param name="serialNumber">the serial number</param>
    /// <returns>the loaded device configuration or null, if there is no device for the serial number</returns>
    IDemoDeviceConfiguration LoadDemoDeviceConfiguration(string serialNumber);

    /// <summary>
    /// Load the dut configuration for the id
    /// </summary>
    /// <param name="dutId">the id</param>
    /// <returns>the loaded dut configuration or null, if there is no dut configuration for the id</returns>
    IDutConfiguration LoadDutConfiguration(string dutId);

    /// <summary>
    /// All the demo devices
    /// </summary>
    ObservableDictionary<string, IDemoDevice<IDemoDeviceConfiguration>> AvailableDevices { get; }

    /// <summary>
    /// All the duts
    /// </summary>
    ObservableDictionary<string, IDeviceUnderTest<IDutConfiguration>> AvailableDuts { get; }
}
