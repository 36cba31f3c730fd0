using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.FRAnalyzer.MidLayer;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;

namespace SolbeLor.Examples;

/// <summary>
/// The measurement layer as a PC application uses it: find the instruments, open the Bode 500,
/// sweep gain and phase over a few points and print the results.
/// </summary>
public static class Program
{
    /// <summary>
    /// The instrument stand-in switch (README): "1" lists the simulated instruments (test engines).
    /// </summary>
    private const string InstrumentStandInVariable = "SOLBELOR_INSTRUMENT_STANDIN";

    public static async Task Main()
    {
        var standIn = Environment.GetEnvironmentVariable(InstrumentStandInVariable) == "1";
        Bode100Device.IsTestEngineAvailable = standIn;
        Bode500Device.IsTestEngineAvailable = standIn;

        var devices = Bode100Device.QueryConnectedDevices()
                                   .Concat(Bode500Device.QueryConnectedDevices())
                                   .Concat(FRAnalyzerDevice.ConnectedDevices)
                                   .Select(d => d.Value)
                                   .ToList();
        Console.WriteLine("Instruments:");
        devices.ForEach(d => Console.WriteLine($"  {d.Name} {d.SerialNumber} ({d.Group}, {d.Connection})"));

        var bode500 = devices.FirstOrDefault(d => d.Group == DeviceGroup.Bode500);
        if (bode500 is null)
        {
            Console.WriteLine($"No Bode 500 found; set {InstrumentStandInVariable}=1 for the simulated one.");
            return;
        }

        var handler = Bode500Device.Open(bode500, (h, m) => new VnaMeasurementSuite<Bode500DeviceConfiguration>(h, m))
                      ?? throw new InvalidOperationException(bode500.SerialNumber);
        using (var suite = handler.CreateSuite(MeasurementMode.GainPhase))
        {
            suite.ConfigureSweep(new FrequencySweepSettings(1e3, 1e6, 4, SweepMode.Logarithmic));
            suite.Execute();

            Console.WriteLine($"Gain/phase of {bode500.SerialNumber}:");
            foreach (var (frequency, result) in suite.Results.OrderBy(r => r.Key))
                Console.WriteLine($"  {frequency,10:0} Hz  {result.GainPhase.MagnitudeDB,7:0.00} dB  {result.GainPhase.PhaseDegree,7:0.00}°");
        }

        await handler.ShutDownAsync();
    }
}
