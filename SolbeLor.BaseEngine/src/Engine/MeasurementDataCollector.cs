/*
 * Turns raw measurement blocks from the buffer listener into samples for the engine's queued
 * tasks. Each block is length-checked, pinned or copied, and decoded by the samples mask into
 * current-command values, previous-command values and detector values. Values go to tasks by
 * command index: the collector keeps the task being filled and, when a block's command moves on,
 * takes the head of the engine's waiting queue if its index matches. Completed tasks and full
 * segments are reported through SamplesReady, and corrupt blocks through CorruptSampleBlock.
 * currentTask and previousCommandNumber carry state from one block to the next, so results depend
 * on block order.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Threading;

using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Logging;

using ResourceLibrary = SolbeLor.BaseCommon.ResourceLibrary;

namespace SolbeLor.BaseEngine.Engine;

internal class MeasurementDataCollector<TDevice> : DataCollectorBase<TDevice>
    where TDevice : class, IDevice<TDevice>, new()
{
    
    public event EventHandler<IEngineTask>? SamplesReady;
    public event EventHandler<CorruptSampleBlockEventArgs>? CorruptSampleBlock;

    /// <summary>
    /// Always logs the message as critical. CorruptSampleBlock is raised only while the engine is
    /// not cancelled and is registered for measurement, so errors during shutdown or outside a
    /// measurement stay in the log.
    /// </summary>
    internal void RaiseCorruptSamplesError(CorruptSampleBlockReason reason, Func<string> logMessage)
    {
        Log.Write(logMessage, logSource, LogLevel.Critical, this);

        if (Engine.CancellationToken.IsCancellationRequested || !Engine.IsRegisteredForMeasurement)
            return;

        CorruptSampleBlock?.Invoke(this, new(reason));
    }

    public MeasurementDataCollector(IEngine<TDevice> engine) : base(engine)
    {
        logSource = $"Data-Collector [{engine.SerialNumber}]";
        previousCommandNumber = CommonDefinitions.InvalidCommandIndex;
        // Shares the engine's mask when the engine is an EngineBase; otherwise a private
        // MeasurementSamplesMask is used.
        measurementSamplesMask = (engine as EngineBase)?.MeasurementSamplesMask ?? new MeasurementSamplesMask();
    }

    /// <summary>
    /// Hooks TransformSamplesBlock into the buffer listener, so every received block passes through
    /// it.
    /// </summary>
    protected override void CreateSubPipeline()
        => BufferListener.Initialize(Engine, TransformSamplesBlock);

    private void TransformSamplesBlock(in ReadOnlySequence<byte> samplesBlock)
    {
        var token = Engine.CancellationToken;
        // A block is ignored without touching any state if it is empty, arrives after
        // cancellation, or arrives outside both regular and auxiliary measurement.
        if (token.IsCancellationRequested ||
            (!Engine.IsRegisteredForMeasurement && !Engine.IsPerformingAuxiliaryMeasurement) ||
            samplesBlock.Length == 0)
        {
            return;
        }

        // A block of the wrong length throws rather than being decoded at the fixed offsets the
        // mask reads.
        if (!measurementSamplesMask.CheckSamplesBlockLength(samplesBlock))
            throw new ArgumentException(ResourceLibrary.Exceptions.InvalidSamplesLength);

        // A multi-segment sequence is copied into samplesBuffer, which was allocated pinned, so
        // taking its address below needs no extra pin.
        ReadOnlySpan<byte> data = samplesBlock.IsSingleSegment
                                ? samplesBlock.First.Span
                                : samplesBlock.CopyToAndReturn(samplesBuffer.AsSpan());
        // detectorValues points into data after the fixed scope, so a pool segment stays pinned too.
        using var segmentPin = samplesBlock.IsSingleSegment ? samplesBlock.First.Pin() : default;

        Span<double> currentCommandAdcValues;
        Span<double> previousCommandAdcValues;
        ReadOnlySpan<ushort> detectorValues;
        unsafe
        {
            fixed (byte* dataPointer = &data.GetPinnableReference())
            {
                // Example with the shown mask: Signaling 4 gives ten current-command values at the
                // end of the 20-value buffer and ten previous-command values before them. A false
                // return leaves previousCommandNumber and currentTask unchanged.
                if (!measurementSamplesMask.LoadSamplesBlock(dataPointer,
                                                             out currentCommandAdcValues,
                                                             out previousCommandAdcValues,
                                                             out detectorValues))
                {
                    return;
                }
            }
        }

        #region Check for source off and ground loop commands
        // These flags are set before the block-error check, so a corrupt source-off or ground-loop
        // block still counts.
        var currentCommandNumber = measurementSamplesMask.CurrentCommandNumber;
        if (currentCommandNumber == CommonDefinitions.SourceOffCommandIndex
            && Engine is IUsbChipEngine sourceOffEngine)
        {
            sourceOffEngine.SourceOffCommandReceived = true;
        }
        else if (currentCommandNumber == CommonDefinitions.GroundLoopCommandIndex
                 && Engine is IUsbChipEngine groundLoopEngine)
        {
            groundLoopEngine.GroundLoopSamplesReceived += 10;
        }
        #endregion

        // A corrupt block is reported and dropped, and previousCommandNumber is not advanced.
        if (measurementSamplesMask.BlockError is { } error)
        {
            HandleBlockError(error);
            return;
        }

        // The mask's phase-shift flag counts only when the engine asks for the check.
        var hasPhaseShiftError = Engine.CheckForPhaseShiftError
                                 && measurementSamplesMask.PhaseShiftError;

        // Previous-command values are kept only if the task being filled is still that command;
        // otherwise they are discarded.
        if (!previousCommandAdcValues.IsEmpty && currentTask?.CommandIndex == previousCommandNumber)
            LoadSamplesIntoCurrentTask(previousCommandAdcValues, hasPhaseShiftError);

        if (!currentCommandAdcValues.IsEmpty)
        {
            #region this is not the current command
            // The task at the head of TasksWaitingForSamples is only peeked here. It stays queued
            // until LoadSamplesIntoCurrentTask completes and dequeues it.
            if (currentTask?.CommandIndex != currentCommandNumber)
            {
                if (!Engine.TasksWaitingForSamples.TryPeek(out var nextTask) ||
                    nextTask?.CommandIndex != currentCommandNumber)
                {
                    #region Log if there are possibly missing blocks
                    // Example: a block for command 5 while the next task waits for 7 logs a
                    // warning, since 5 + 1 != 7; with a next task for 6 nothing is logged. Either
                    // way the block's current-command values are dropped and previousCommandNumber
                    // is not advanced.
                    if (currentCommandNumber <= CommonDefinitions.MaxCommandIndex
                        && nextTask is not null
                        && currentCommandNumber + 1 != nextTask.CommandIndex)
                    {
                        Log.Write(() => $"{nameof(nextTask.CommandIndex)} != {nameof(currentCommandNumber)} " +
                                        $"({nextTask.CommandIndex} != {currentCommandNumber})",
                                  logSource,
                                  LogLevel.Warning,
                                  this);
                    }

                    return;
                    #endregion
                }

                // Moving the SegmentFull subscription keeps segment notifications tied to the task
                // being filled. Removal matches because the handler is the same method on the same
                // instance.
                if (currentTask is not null)
                    currentTask.Samples.SegmentFull -= SamplesSegmentFull;
                currentTask = nextTask;
                currentTask.Samples.SegmentFull += SamplesSegmentFull;
            }
            #endregion

            LoadSamplesIntoCurrentTask(currentCommandAdcValues, hasPhaseShiftError);
        }

        #region Detector value
        // Each channel keeps the largest detector value seen over all blocks of the task.
        if (detectorValues.Length >= 2 && currentTask is not null)
        {
            // One more check because there is a slight change that
            // the current task may have changed meanwhile
            currentTask.DetectorValueChannel1 = Math.Max(currentTask.DetectorValueChannel1, detectorValues[0]);
            currentTask.DetectorValueChannel2 = Math.Max(currentTask.DetectorValueChannel2, detectorValues[1]);
        }
        #endregion

        // Remembered so the next block's previous-command values can be checked against
        // currentTask.
        previousCommandNumber = currentCommandNumber;
        return;

        // Reports currentTask as it is when the segment fills, not the sender of the event.
        void SamplesSegmentFull(object? sender, EventArgs e)
            => SamplesReady?.Invoke(this, currentTask);
    }

    /// <summary>
    /// Fills the task's settling buffer first, then its main sample buffer. The task is completed
    /// once the requested sample count is reached.
    /// </summary>
    private void LoadSamplesIntoCurrentTask(Span<double> values, bool hasPhaseShiftError)
    {
        IEngineTask? task = currentTask;
        if (task is null)
            return;

        PooledSegmentedBuffer<Sample>? samplesBuffer_ = task.Samples;
        if (samplesBuffer_ is null)
            return;

        // Sample is two sequential doubles, so each consecutive pair becomes one sample: 20 values
        // give 10 samples.
        Span<Sample> sampleValues = MemoryMarshal.Cast<double, Sample>(values);

        var requestedSettlingSamplesCount = task.RequestedSettlingSamplesCount;
        var receivedSettlingSamplesCount = task.ReceivedSettlingSamplesCount;
        if (receivedSettlingSamplesCount < requestedSettlingSamplesCount)
        {
            // Example: with 4 settling samples requested and 0 received, a block of 10 samples
            // puts 4 into SettlingSamples[0..4], and the other 6 continue as regular samples.
            int receivableSettlingSamplesCount = Math.Min(requestedSettlingSamplesCount - receivedSettlingSamplesCount,
                                                          sampleValues.Length);

            Sample[]? settlingSamplesBuffer = task.SettlingSamples;
            if (settlingSamplesBuffer is not null)
            {
                Span<Sample> settlingSampleValues = sampleValues.Slice(0, receivableSettlingSamplesCount);
                settlingSampleValues.CopyTo(settlingSamplesBuffer
                                            .AsSpan()
                                            .Slice(receivedSettlingSamplesCount, receivableSettlingSamplesCount));
            }

            // The count rises even when there is no settling buffer, so settling samples are still
            // skipped.
            task.ReceivedSettlingSamplesCount += receivableSettlingSamplesCount;

            // True when this step reached or crossed a segment boundary. Example with SegmentSize
            // 8: going from 6 to 10 gives 10 % 8 = 2 < 4, so SamplesReady is raised; going from 0
            // to 4 gives 4 < 4, so it is not.
            if (task.ReceivedSettlingSamplesCount % samplesBuffer_.SegmentSize < receivableSettlingSamplesCount)
            {
                SamplesReady?.Invoke(this, currentTask);
            }

            sampleValues = sampleValues[receivableSettlingSamplesCount..];
        }

        int samplesLeft = task.RequestedSamplesCount - task.ReceivedSamplesCount;
        // Samples beyond the requested count are discarded, so a block that overlaps the end of a
        // task adds only what is still missing.
        if (sampleValues.Length > samplesLeft)
        {
            sampleValues = sampleValues.Slice(0, samplesLeft);
        }

        samplesBuffer_.AppendRange(sampleValues);
        task.ReceivedSamplesCount += sampleValues.Length;

        // Once set, the faulty flag stays set for the rest of the task.
        if (hasPhaseShiftError)
            task.HasFaultySample = true;

        if (task.ReceivedSamplesCount != task.RequestedSamplesCount)
            return;

        // Every entry at the head of the queue with the same command index is removed, so
        // duplicate entries for that command are consumed together.
        while (Engine.TasksWaitingForSamples.TryPeek(out var nextTask))
        {
            if (nextTask.CommandIndex != task.CommandIndex)
                break;
            Engine.TasksWaitingForSamples.TryDequeue(out _);
        }

        SamplesReady?.Invoke(this, task);
        Log.Write(() => $"{nameof(SamplesReady)} @ {currentTask.CommandIndex}",
                  LogTags.Hardware);

        // Clearing it lets the next block with values for a new command pick up the next queued
        // task.
        currentTask = null;
    }

    private void HandleBlockError(CorruptSampleBlockReason reason)
    {
        Log.Write(() => string.Format(ResourceLibrary.LogMessages.ReceivedPackageWithError, reason),
                  logSource,
                  LogLevel.Warning,
                  this);

        // Unknown and any other unmapped reason fall back to the signaling-error message.
        Func<string> logMessage = reason switch
                         {
                             CorruptSampleBlockReason.AdcFiFoOverflow => () =>
                                 ResourceLibrary.Exceptions.AdcFifoOverflow,
                             CorruptSampleBlockReason.SlaveFiFoOverflow => () =>
                                 ResourceLibrary.Exceptions.SlaveFiFoOverflow,
                             CorruptSampleBlockReason.SlaveFiFoNotSynchronized => () =>
                                 ResourceLibrary.Exceptions.SlaveFiFoNotSynchronized,
                             CorruptSampleBlockReason.DataIndexMismatch => () =>
                                 ResourceLibrary.Exceptions.DataIndexMismatch,
                             _ => () => ResourceLibrary.Exceptions.SignalingError
                         };

        RaiseCorruptSamplesError(reason, logMessage);
    }

    private readonly string logSource;
    /// <summary>
    /// Pinned at allocation and reused as the copy target for every multi-segment block.
    /// </summary>
    private readonly byte[] samplesBuffer = GC.AllocateArray<byte>(CommonBode500Definitions.MeasurementBlockSize, pinned: true);

    private readonly IMeasurementSamplesMask measurementSamplesMask;

    #region Data that changes over time
    private ushort previousCommandNumber;

    /// <summary>
    /// The task receiving samples. It is null between tasks until a block's current command matches
    /// the head of the queue.
    /// </summary>
    private IEngineTask? currentTask;
    #endregion
}
