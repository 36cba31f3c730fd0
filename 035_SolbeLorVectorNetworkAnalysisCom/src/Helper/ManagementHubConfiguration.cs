using System.Runtime.CompilerServices;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Manager;
using SolbeLor.VectorNetworkAnalysis.Communication.Measurement;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

/// <summary>
/// Settings bag for the management hub; DeviceManager, HostAddress and MeasurementPort are plain
/// settable values with no checks here.
/// </summary>
public class ManagementHubConfiguration
{
    public DeviceManagerBase<IVnaDevice> DeviceManager { get; set; }
    public string HostAddress { get; set; }
    public ushort MeasurementPort { get; set; }
}
