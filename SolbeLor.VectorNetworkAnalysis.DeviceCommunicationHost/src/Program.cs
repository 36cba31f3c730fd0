/*
 * Starts the device host: an environment variable decides whether Bode500Device may use its test
 * engine, then a DeviceHost is prepared from the command-line arguments and run.
 */
using SolbeLor.Bode500.MidLayer;
using SolbeLor.VectorNetworkAnalysis.Communication.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.DeviceCommunicationHost;

public static class Program
{
    /// <summary>
    /// The instrument stand-in switch (README): "1" opens the simulated Bode 500 (test engine).
    /// </summary>
    private const string InstrumentStandInVariable = "SOLBELOR_INSTRUMENT_STANDIN";

    public static async Task Main(string[] args)
    {
        // Only the exact value "1" turns the test engine on; an unset variable or any other value,
        // such as "true", leaves it off.
        Bode500Device.IsTestEngineAvailable = Environment.GetEnvironmentVariable(InstrumentStandInVariable) == "1";

        IHostRunner hostRunner = new DeviceHost();
        await hostRunner.PrepareHostAsync(args).ConfigureAwait(false);
        await hostRunner.RunHostAsync().ConfigureAwait(false);
    }
}
