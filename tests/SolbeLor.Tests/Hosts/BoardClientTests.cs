using SolbeLor.VectorNetworkAnalysis.Communication.Client.Devices;
using SolbeLor.VectorNetworkAnalysis.MidLayer;
using Xunit;
using Xunit.Abstractions;

namespace SolbeLor.Tests.Hosts;

/// <summary>
/// A test that needs the network of the board stand-in (README, Programs: management host): a client in a
/// network namespace joined to the sandbox's, with multicast. Elsewhere it is skipped, so that no mDNS
/// query leaves this machine.
/// </summary>
public sealed class BoardClientFactAttribute : FactAttribute
{
    public BoardClientFactAttribute()
    {
        if (Environment.GetEnvironmentVariable("SOLBELOR_BOARD_CLIENT") != "1")
            Skip = "needs a network namespace joined to the board stand-in's (SOLBELOR_BOARD_CLIENT=1)";
    }
}

public class BoardClientTests(ITestOutputHelper output)
{
    /// <summary>
    /// The PC side: the board's management host is found by mDNS (_bode._tcp), the device is opened
    /// through it (package upload, OpenDevice) and swept.
    /// </summary>
    [BoardClientFact]
    public async Task DiscoveredBoardSweepsThroughItsManagementHost()
    {
        RemoteDeviceManager.EnableRemoteDeviceSupport();
        using var manager = new VnaDeviceManager(action => action(), func => func());
        RemoteVnaDevice? device = null;
        for (var i = 0; i < 50 && device is null; i++)
            device = (await manager.SearchConnectedDevicesAsync()).Values.OfType<RemoteVnaDevice>().FirstOrDefault();
        Assert.NotNull(device);
        output.WriteLine($"found {device.Key}");

        var results = RemoteMeasurementTests.Sweep(device.Open("board client"));

        Assert.Equal(5, results.Count);
        foreach (var (frequency, result) in results)
            output.WriteLine($"{frequency,10:0} Hz  {20 * Math.Log10(result.Magnitude),7:0.00} dB  {result.Phase * 180 / Math.PI,7:0.00}°");
    }
}
