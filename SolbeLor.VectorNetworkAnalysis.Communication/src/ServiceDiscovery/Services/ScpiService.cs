/*
 * Describes the _scpi-raw._tcp service, whose properties identify the instrument and give a
 * VISA-style socket resource string.
 */
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery.Services;

public class ScpiService : ServiceBase
{
    public ScpiService(ushort port, IVnaDevice device) : base(device, ServiceTypes.Scpi,
        DiscoveryConstants.ScpiServiceName, port)
    {

        // txtversion is fixed at 1 here, unlike the assembly version used by the other services.
        // For type T, serial 123 and port 5025, Address reads TCPIP::T-123.local::5025::socket.
        this.ServiceProperties = new Dictionary<string, string>()
        {
            {DiscoveryConstants.TxtVersion, "1"},
            { DiscoveryConstants.Manufacturer, "SolbeLor" },
            { DiscoveryConstants.Model, device.Name },
            { DiscoveryConstants.SerialNumber, device.Hardware.SerialNumber },
            { DiscoveryConstants.FirmwareVersion, device.Hardware.FirmwareVersion.ToString() },
            { DiscoveryConstants.Address, $"TCPIP::{device.Type}-{device.Hardware.SerialNumber}.local::{this.Port}::socket" },
        }.AsReadOnly();
    }
}
