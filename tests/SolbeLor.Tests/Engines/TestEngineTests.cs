/*
 * Checks that the simulated Bode 100 engine answers each measure command with samples whose
 * channel 2 is channel 1 scaled by the set gain. The test sends two commands, waits for one
 * SamplesReady per task, then compares peak amplitudes.
 */
using SolbeLor.BaseEngine.Testing;
using SolbeLor.Bode100.Engine;
using SolbeLor.Tools.Common.Devices;
using Xunit;

namespace SolbeLor.Tests.Engines;

/// <summary>The simulated engine that stands in for a Bode 100 or an FRAnalyzer.</summary>
public class TestEngineTests
{
    [Fact]
    public void CommandsGetSamplesWithTheSetGainBetweenTheChannels()
    {
        // DeviationGain is in dB, so 6 dB gives an amplitude ratio of 10^(6/20) ≈ 1.995 between
        // the channels.
        using var engine = new TestEngine(new byte[1024], "TESTENGINE.1", DeviceType.Bode100R2) { DeviationGain = 6 };
        var tasks = new[] { new EngineTask(1, 500), new EngineTask(2, 700) };
        using var allComplete = new CountdownEvent(tasks.Length);
        engine.SamplesReady += (_, _) => allComplete.Signal();

        engine.InitializeMeasurement();
        foreach (var task in tasks)
        {
            var command = new Bode100R2CommandDefinition();
            command.CommandIndex = (ushort)task.CommandIndex;
            command.CommandTime = (uint)task.RequestedSamplesCount;
            command.SourceDdsDacSignalLevel = 1000;
            command.SourceDdsFrequency = 1000;
            command.SourceDeviceFrequency = 1000;
            engine.SendMeasureCommand(command, task);
        }

        Assert.True(allComplete.Wait(TimeSpan.FromSeconds(30)));
        foreach (var task in tasks)
        {
            Assert.True(task.IsComplete);
            var samples = task.Samples.ToArray();
            // The ratio of peak absolute values does not depend on any phase shift between the
            // channels.
            var gain = samples.Max(s => Math.Abs(s.Channel2)) / samples.Max(s => Math.Abs(s.Channel1));
            // The ratio is compared to three decimal places, e.g. 1.995 against 10^0.3.
            Assert.Equal(Math.Pow(10, 6 / 20.0), gain, 3);
        }
    }
}
