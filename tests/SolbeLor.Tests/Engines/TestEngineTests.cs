using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.Bode100.Engine;
using SolbeLor.FRAnalyzer.Engine;
using SolbeLor.Tools.Common.Devices;
using Xunit;

namespace SolbeLor.Tests.Engines;

/// <summary>The simulated engine that stands in for a Bode 100 or an FRAnalyzer.</summary>
public class TestEngineTests
{
    [Theory]
    [InlineData(DeviceType.Bode100R2)]
    [InlineData(DeviceType.FRAnalyzer)]
    public void CommandsGetSamplesWithTheSetGainBetweenTheChannels(DeviceType deviceType)
    {
        using var engine = new TestEngine(new byte[1024], "TESTENGINE.1", deviceType) { DeviationGain = 6 };
        var tasks = new[] { new EngineTask(1, 500), new EngineTask(2, 700) };
        using var allComplete = new CountdownEvent(tasks.Length);
        engine.SamplesReady += (_, _) => allComplete.Signal();

        engine.InitializeMeasurement();
        foreach (var task in tasks)
        {
            IUsbChipCommandDefinition command = deviceType == DeviceType.FRAnalyzer ? new FRAnalyzerCommandDefinition() : new Bode100R2CommandDefinition();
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
            var gain = samples.Max(s => Math.Abs(s.Channel2)) / samples.Max(s => Math.Abs(s.Channel1));
            Assert.Equal(Math.Pow(10, 6 / 20.0), gain, 3);
        }
    }
}
