using System.Xml.Serialization;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.DemoDevice;
using SolbeLor.DemoDevice.DemoDevices.Configurations;
using SolbeLor.DemoDevice.DuTs.Configurations;
using SolbeLor.FRAnalyzer.MidLayer;
using SolbeLor.VectorNetworkAnalysis.MidLayer;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;

namespace SolbeLor.Examples;

/// <summary>
/// The measurement layer as a PC application uses it: find the instruments, open the Bode 500
/// test device and sweep gain and phase, then open a demo Bode 100 and measure the impedance of
/// its one-port DUT (10 Ω in series with 1 mH).
/// </summary>
public static class Program
{
    private const string DemoSerialNumber = "DEMO0001";
    private const string DutId = "Coil";

    public static async Task Main()
    {
        // The files the library writes (demo devices, internal calibrations) stay below a temp
        // folder unless the board root is given.
        if (Environment.GetEnvironmentVariable("SOLBELOR_BOARD_ROOT") is null)
            Environment.SetEnvironmentVariable("SOLBELOR_BOARD_ROOT", Path.Combine(Path.GetTempPath(), "solbelor-example"));

        // The caller's switch for the simulated instruments (test engines).
        Bode100Device.IsTestEngineAvailable = true;
        Bode500Device.IsTestEngineAvailable = true;
        FRAnalyzerDevice.IsTestEngineAvailable = true;
        AddDemoDevice();

        VnaDeviceManager.EnableDemoDevices = true;
        using var manager = new VnaDeviceManager(action => action(), func => func());
        var devices = (await manager.SearchConnectedDevicesAsync()).Values.Select(d => d.Hardware).ToList();
        Console.WriteLine("Instruments:");
        devices.ForEach(d => Console.WriteLine($"  {d.Name} {d.SerialNumber} ({d.Group}, {d.Connection})"));

        var bode500 = devices.First(d => d.Group == DeviceGroup.Bode500);
        var handler = Bode500Device.Open(bode500, (h, m) => new VnaMeasurementSuite<Bode500DeviceConfiguration>(h, m))
                      ?? throw new InvalidOperationException(bode500.SerialNumber);
        using (var suite = handler.CreateSuite(MeasurementMode.GainPhase))
        {
            Sweep(suite, 1e3, 1e6);
            Console.WriteLine($"Gain/phase of {bode500.SerialNumber}:");
            foreach (var (frequency, result) in suite.Results.OrderBy(r => r.Key))
                Console.WriteLine($"  {frequency,10:0} Hz  {result.GainPhase.MagnitudeDB,7:0.00} dB  {result.GainPhase.PhaseDegree,7:0.00}°");
        }
        await handler.ShutDownAsync();

        var demo = devices.First(d => d.SerialNumber == DemoSerialNumber);
        handler = Bode100Device.Open(demo, (h, m) => new VnaMeasurementSuite<Bode100DeviceConfiguration>(h, m))
                  ?? throw new InvalidOperationException(demo.SerialNumber);
        using (var suite = handler.CreateSuite(MeasurementMode.ImpedanceOnePort))
        {
            Sweep(suite, 100, 100e3);
            Console.WriteLine($"Impedance of the DUT {DutId} at {demo.SerialNumber}:");
            foreach (var (frequency, result) in suite.Results.OrderBy(r => r.Key))
                Console.WriteLine($"  {frequency,10:0} Hz  |Z| {result.Impedance.Magnitude,9:0.000} Ω  Rs {result.Impedance.Rs,7:0.000} Ω  Ls {result.Impedance.Ls * 1e3,6:0.000} mH");
        }
        await handler.ShutDownAsync();
    }

    /// <summary>
    /// Four logarithmic points from <paramref name="start"/> to <paramref name="stop"/>, measured once.
    /// </summary>
    private static void Sweep(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite, double start, double stop)
    {
        suite.ConfigureSweep(new FrequencySweepSettings(start, stop, 4, SweepMode.Logarithmic));
        if (!suite.Execute())
            throw new InvalidOperationException("The sweep did not complete.");
    }

    /// <summary>
    /// Writes a demo Bode 100 and its one-port DUT into the demo folder, where the library finds them.
    /// </summary>
    private static void AddDemoDevice()
    {
        Write(Path.Combine(Bode100Device.DemoDeviceFolderPath, CommonDemoDeviceDefinitions.DuTDirectory, DutId + CommonDemoDeviceDefinitions.OnePortDuTExtension),
              new OnePortDutConfiguration { DutConfigurationId = DutId, DutConfigurationName = "10 Ω + 1 mH", ImpedanceZ = "10 + 2*pi*f*1e-3*i" });
        Write(Path.Combine(Bode100Device.DemoDeviceFolderPath, CommonDemoDeviceDefinitions.DemoDeviceDirectory, DemoSerialNumber + CommonDemoDeviceDefinitions.Bode100DemoDeviceExtension),
              new Bode100DemoDeviceConfiguration { SerialNumber = DemoSerialNumber, Name = "Demo Bode 100", DutConfigurationId = DutId });
    }

    private static void Write<T>(string path, T configuration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        new XmlSerializer(typeof(T)).Serialize(stream, configuration);
    }
}
