/*
 * Describes the stored settings of one simulated device, including its noise level, the
 * device-under-test configuration id and whether it mimics real device speed.
 */
using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.BaseEngine.Engine.Interfaces;

public interface IDemoDeviceConfiguration
{
    string SerialNumber { get; set; }

    uint ProductID { get; }

    string Name { get; set; }

    double NoiseLevel { get; set; }

    string DutConfigurationId { get; set; }

    DeviceType DeviceType { get; }

    bool SimulateRealDeviceSpeed { get; set; }

    bool Equals(object obj);
}
