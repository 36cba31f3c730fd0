using System.Net;
using System.Runtime.InteropServices;
using SolbeLor.BaseCommon;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery.Services;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Communication;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.ScpiRunner;

/// <summary>
/// The SCPI runner: builds the command tree, connects one instrument (the one whose serial number
/// the first argument gives, else the first free one) and serves SCPI clients on port 5025 until
/// SIGTERM or SIGINT; it announces the port by mDNS when the SCPI runner settings ask for it.
/// </summary>
public static class Program
{
    /// <summary>
    /// The instrument stand-in switch (README): "1" adds the Bode 500 test device.
    /// </summary>
    private const string InstrumentStandInVariable = "SOLBELOR_INSTRUMENT_STANDIN";

    public static async Task Main(string[] args)
    {
        Logging.SetupLogger(CommonBodeDefinitions.LocalMeasurementLogFileName);
        Bode500Device.IsTestEngineAvailable = Environment.GetEnvironmentVariable(InstrumentStandInVariable) == "1";

        var parser = new ScpiParser();
        await parser.SetupCommandTreeAsync();

        using var device = new ScpiDevice();
        await (args.Length > 0 ? device.ConnectToDeviceAsync(args[0]) : device.ConnectToDeviceAsync());
        Log.Write(() => Resources.ConnectedToMeasurementDevice + " (" + device.SerialNumber + ")", Resources.LogSourceServer, LogLevel.Info);

        // The saved settings (the factory default without them) ask for the advertisement with the service.
        var autoStart = File.Exists(CommonBodeDefinitions.DeviceSettingsFile)
            ? SettingsContainer.Deserialize(false).ScpiRunnerSettings.AutoStart
            : DefaultSettingsDefinition.ScpiRunnerSettingsAutoStart;
        var advertisement = autoStart == ScpiAutoStart.AdvertisementAndService && device.ConnectedDevice is { } connectedDevice
            ? new ScpiService(RawSocketServer.DefaultPort, connectedDevice)
            : null;
        advertisement?.Advertise();

        using var cancellation = new CancellationTokenSource();
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            cancellation.Cancel();
        }
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);

        using var server = new RawSocketServer(parser, device, IPAddress.Any);
        await server.RunAsync(cancellation.Token);
        advertisement?.Unadvertise();
    }
}
