using SolbeLor.BaseCommon;
using DeviceInformation = SolbeLor.Embedded.Helper.DeviceInformation;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Embedded.Helper;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication;
using SolbeLor.VectorNetworkAnalysis.MidLayer;

namespace SolbeLor.Embedded.ManagementHost;

/// <summary>
/// Offers the instruments of the board on the management port (/etc/variables/managementPort) and by
/// mDNS until SIGTERM.
/// </summary>
public static class Program
{
    /// <summary>
    /// The instrument stand-in switch (README): "1" offers the simulated Bode 500 (test engine).
    /// </summary>
    private const string InstrumentStandInVariable = "SOLBELOR_INSTRUMENT_STANDIN";

    public static async Task Main()
    {
        Logging.UpdateAttachedLogger(LogLevel.Info, CommonBodeDefinitions.ManagementHostLogFileName);
        Bode500Device.IsTestEngineAvailable = Environment.GetEnvironmentVariable(InstrumentStandInVariable) == "1";
        VnaDeviceManager.EnableDemoDevices = false;

        var deviceManager = new VnaDeviceManager(action => action(), func => func());
        var networkDeviceManager = new NetworkDeviceManager(deviceManager, (ushort)DeviceInformation.GetManagementPort());
        deviceManager.DeviceAdded.Subscribe(new GlobalEventHandler<IVnaDevice>(networkDeviceManager, (_, device) => networkDeviceManager.Advertise(device)));
        deviceManager.DeviceRemoved.Subscribe(new GlobalEventHandler<IVnaDevice>(networkDeviceManager, (_, device) => networkDeviceManager.Unadvertise(device)));

        foreach (var device in (await deviceManager.SearchConnectedDevicesAsync().ConfigureAwait(false)).Values)
        {
            networkDeviceManager.Advertise(device);
        }

        // The host lifetime ends the process on SIGTERM.
        await Task.Delay(Timeout.Infinite).ConfigureAwait(false);
    }
}
