/*
 * Adapts the base engine to an embedded device. The constructor initialises the device with the
 * serial number and marks the engine programmed if the device already is. Commands go through an
 * EmbeddedEngineCommands wrapper, and auxiliary measurement is rejected. Switching the source off
 * builds the subclass's power-down command list into one byte block, writes it, then queries the
 * device status to learn whether the source still runs. The engine's own teardown happens once,
 * guarded by an interlocked counter that also makes later ThrowIfDisposed calls fail.
 */
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Embedded.Engine.Interfaces;
using SolbeLor.EmbeddedDevice.Commands;
using SolbeLor.EmbeddedDevice.Interfaces;
using SolbeLor.EmbeddedDevice.Results;
using SolbeLor.Tools.Common.Logging;
using CA2From = SolbeLor.BaseEngine.Engine.Interfaces;

namespace SolbeLor.Embedded.Engine;

internal abstract class EmbeddedEngine<TDevice, TCommandDefinition> : EngineBase<TDevice, TCommandDefinition>
    where TDevice : class, CA2From.IDevice<TDevice>, IEmbeddedDevice, new()
    where TCommandDefinition : CA2From.IEmbeddedEngineCommandDefinition
{
    /// <summary>
    /// Counts Dispose calls. Only the first call shuts down and disposes the device, and any
    /// nonzero value marks the engine as disposed.
    /// </summary>
    private volatile int disposeCount;

    protected EmbeddedEngine(string serialNumber) : base(serialNumber)
    {
        Device.Init(serialNumber);

        if (Device.IsProgrammed)
        {
            IsProgrammed = true;
        }
    }

    public override bool HasLedIndicators => true;

    public override bool SupportGroundLoopMeasurement => false;

    public override bool IsSourcePowerOnDelayRequired => false;

    public override bool IsSourceAttenuatorChangeDelayRequired => true;

    protected override CA2From.IEngineCommands CreateCommands() => new EmbeddedEngineCommands<TDevice, TCommandDefinition>(this);

    public override bool PerformAuxiliaryMeasurement(bool performGroundLoopCheck = false)
    {
        throw new NotSupportedException(Exceptions.NotSupportedByDevice);
    }

    /// <summary>
    /// Clears the embedded samples mask before the base reset. The cast throws if the mask does not
    /// implement IEmbeddedMeasurementSamplesMask.
    /// </summary>
    internal override bool ResetEngine()
    {
        ((IEmbeddedMeasurementSamplesMask)MeasurementSamplesMask).Reset();

        return base.ResetEngine();
    }

    protected override void FlushMeasurementCommands()
    {
        // On cancellation nothing is flushed and IsPowerOn keeps its previous value.
        if (CancellationToken.IsCancellationRequested)
        {
            return;
        }

        // IsPowerOn follows the SourceOn flag of the last queued command, the state the flushed
        // batch ends in.
        IsPowerOn = LastCommandQueued.SourceOn;

        CommandPool.Flush();
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal runs on every call; only the steps below are limited to the first call.
        base.Dispose(disposing);

        // Interlocked.Increment gives concurrent callers distinct values, so exactly one of them
        // reaches the teardown.
        if (Interlocked.Increment(ref disposeCount) != 1)
        {
            return;
        }

        // ShutDown runs only when disposing is true, but the device is disposed either way.
        if (disposing)
        {
            ShutDown(false);
        }

        Device.Dispose();
    }

    protected override void ThrowIfDisposed()
    {
        if (disposeCount > 0)
        {
            throw new EngineDisposedException(GetType().Name);
        }
    }

    /// <summary>
    /// A null or empty list makes SwitchSourceOff log a warning and return false.
    /// </summary>
    protected abstract List<TCommandDefinition>? GetMeasurementCompletedConfig(bool powerDown);

    /// <summary>
    /// Writes the source-off commands of the last queued command in one block and reads the source
    /// state back from the device status.
    /// </summary>
    protected override bool SwitchSourceOff()
    {
        var sourceOffCommands = GetMeasurementCompletedConfig(true);
        if (sourceOffCommands is not { Count: > 0 })
        {
            Log.Write(() => LogMessages.NoPowerDownConfigAvailable, LogSource, LogLevel.Warning);
            return false;
        }

        // Up to 64 bytes per command, as in the command pool.
        Span<byte> commandBuffer = new byte[64 * sourceOffCommands.Count];
        // Each PrepareCommand writes into the remaining slice and returns its byte count. For
        // example, commands of 12 and 20 bytes give a length of 32 in a 128-byte buffer.
        var length = 0;
        foreach (var command in sourceOffCommands)
        {
            length += command.PrepareCommand(commandBuffer[length..]);
        }

        // Only the filled prefix is sent, as a single write.
        if (!EngineCommands.WriteMeasurementCommand(commandBuffer[..length]))
        {
            Log.Write(() => LogMessages.CouldNotWritePowerDownConfig, LogSource, LogLevel.Warning);
            return false;
        }

        // Recording the last power-down command lets later flushes read its SourceOn flag.
        LastCommandQueued = sourceOffCommands[^1];
        IsPowerOn = ReadSourceState();
        return !IsPowerOn;
    }

    private bool ReadSourceState()
    {
        var getStatusCommand = new GetStatusCommand();
        var getStatusResult = Device.WriteCommand(getStatusCommand);

        Log.Write(() => $"{nameof(ReadSourceState)} -> {nameof(getStatusResult.HardwareConfiguration.SourceDdsFrequency)}: {getStatusResult.HardwareConfiguration.SourceDdsFrequency}", LogSource);

        // A nonzero source DDS frequency is taken to mean the source is still on.
        return getStatusResult.HardwareConfiguration.SourceDdsFrequency != 0;
    }
}
