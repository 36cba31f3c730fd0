/*
 * These tests run Bode500Engine against the simulated Bode500TestDevice, and the command and data
 * classes on their own. Byte round trips check HardwareConfiguration and TriggerPinData. The
 * engine tests each build a fresh engine for the same serial number and dispose it at the end.
 * They cover a batched measurement, firmware download, power down after a measurement, and reply
 * parsing. The last test writes commands straight to the device and reads them back from its
 * status reply.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.Bode500.Engine;
using SolbeLor.EmbeddedDevice;
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.EmbeddedDevice.Data;
using Xunit;

namespace SolbeLor.Tests.Engines;

/// <summary>The Bode 500 engine on the simulated device (Bode500TestDevice).</summary>
public class Bode500EngineTests
{
    private static readonly string SerialNumber = CommonDefinitions.Bode500TestDeviceSerialNumber.TestEngineTicked(1);

    [Fact]
    public void SourceOffIsReadBackOffWithTheOffsetCorrectionControllerOn()
    {
        // The configuration is written into a 30-byte buffer at offset 0 and parsed back. The test
        // checks that source off, the offset correction controller on, and a level of 1023 all
        // survive the trip.
        var bytes = new byte[30];
        new HardwareConfiguration { SourceOn = false, EnableOffsetCorrectionController = true, SourceDdsDacSignalLevel = 1023 }
            .PrepareHardwareBytes(bytes, 0);

        var read = new HardwareConfiguration();
        read.ParseBytes(bytes);

        Assert.False(read.SourceOn);
        Assert.True(read.EnableOffsetCorrectionController);
        Assert.Equal(1023, read.SourceDdsDacSignalLevel);
    }

    [Fact]
    public void TriggerDutyCycleReadsBackAsSet()
    {
        // The duty cycle must read back unchanged, for a first argument of 1 000 000 or 3 and for
        // a duty cycle of 0.
        Assert.Equal(25u, new TriggerPinData(1_000_000, 25).DutyCycle);
        Assert.Equal(0u, new TriggerPinData(1_000_000, 0).DutyCycle);
        Assert.Equal(25u, new TriggerPinData(3, 25).DutyCycle);
    }

    [Fact]
    public void EveryCommandOfABatchGetsItsSamples()
    {
        using var engine = new Bode500Engine<Bode500TestDevice>(SerialNumber);
        // Twelve commands: one full batch of eight is written on the way, four more by the flush.
        var tasks = Enumerable.Range(1, 12).Select(i => new EngineTask(i, 100 + 10 * i)).ToList();
        using var allComplete = new CountdownEvent(tasks.Count);
        var completed = new HashSet<IEngineTask>();
        // The HashSet makes each task signal the countdown at most once, even if SamplesReady
        // reports it again after it is complete. The lock keeps the check and the add together.
        engine.SamplesReady += (_, task) =>
        {
            lock (completed)
            {
                if (((EngineTask)task).IsComplete && completed.Add(task))
                {
                    allComplete.Signal();
                }
            }
        };

        engine.InitializeMeasurement();
        foreach (var task in tasks)
        {
            // CommandTime is set to the requested sample count, so each command should deliver
            // exactly that many samples.
            var command = new Bode500CommandDefinition { CommandIndex = (ushort)task.CommandIndex, CommandTime = (uint)task.RequestedSamplesCount, SourceOn = true, SourceDdsFrequency = 1UL << 40 };
            engine.SendMeasureCommand(command, task);
        }

        // Without the flush the last four commands of the batch would stay unwritten, and the
        // countdown would time out at 4.
        engine.FlushMeasureCommands();

        // On timeout the message names the shortfall, for example "4 of 12 commands got no
        // samples".
        Assert.True(allComplete.Wait(TimeSpan.FromSeconds(30)), $"{allComplete.CurrentCount} of {tasks.Count} commands got no samples");
        Assert.All(tasks, task => Assert.Equal(task.RequestedSamplesCount, task.Samples.Count));
    }

    [Fact]
    public void FirmwareDownloadSucceedsOnTheFirstTry()
    {
        using var engine = new Bode500Engine<Bode500TestDevice>(SerialNumber);
        var progress = new List<double>();
        engine.StatusUpdate += (_, e) => progress.Add(e.Value);

        Assert.Equal(FirmwareErrorCode.Success, engine.DownloadFirmware(enforceProgramming: true));

        // One programming run reports 0 to 100 once; then the calibration was read.
        Assert.Equal(Enumerable.Range(0, 11).Select(i => i * 10.0), progress);
        Assert.True(engine.IsProgrammed);
        Assert.False(engine.Flash.IsEmpty);
    }

    [Fact]
    public void SwitchingTheSourceOffAfterAMeasurementReadsItBackOff()
    {
        using var engine = new Bode500Engine<Bode500TestDevice>(SerialNumber);
        var task = new EngineTask(1, 50);
        engine.InitializeMeasurement();
        engine.SendMeasureCommand(new Bode500CommandDefinition { CommandIndex = 1, CommandTime = 50, SourceOn = true, SourceDdsFrequency = 1UL << 40 }, task);
        engine.FlushMeasureCommands();

        // Completing with powerDown must switch the source power off while the engine stays
        // active.
        engine.MeasurementCompleted(powerDown: true);

        Assert.False(engine.IsPowerOn);
        Assert.True(engine.IsActive);
    }

    [Fact]
    public void InitValuesReplyWithAFailureStatusIsRefused()
    {
        var command = new SetDeviceInitValuesCommand(170);

        // The two replies differ only in their last byte. 1 parses as OperationOk, and 0 must
        // raise StatusInterfaceException.
        Assert.True(command.ParseResult(new byte[] { 0, 0x18, 0, 0x01 }).OperationOk);
        Assert.Throws<StatusInterfaceException>(() => command.ParseResult(new byte[] { 0, 0x18, 0, 0 }));
    }

    [Fact]
    public void StatusReportsTheLedsAndSourceOffsetsThatWereSet()
    {
        var device = new Bode500TestDevice();
        var setLed = new SetLedCommand();
        setLed.LedData.PowerLedOnTime = 50;
        setLed.LedData.PowerLedOffTime = 70;
        setLed.LedData.Brightness1MCh2 = 9;
        var setOffsets = new SetSourceOffsetCommand();
        setOffsets.SourceOffsetData.Offset2 = 0x123;
        setOffsets.SourceOffsetData.Offset3 = 0x456;
        device.WriteCommand(setLed);
        device.WriteCommand(setOffsets);

        // The device's status reply must reflect both earlier writes at once.
        var status = device.WriteCommand(new GetStatusCommand());

        Assert.Equal(50, status.LedData.PowerLedOnTime);
        Assert.Equal(70, status.LedData.PowerLedOffTime);
        Assert.Equal(9, status.LedData.Brightness1MCh2);
        Assert.Equal(0x123, status.SourceOffset2);
        Assert.Equal(0x456, status.SourceOffset3);
    }
}
