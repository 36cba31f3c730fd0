/*
 * Queues command definitions and sends them in batches of up to eight, serializing each into a
 * shared 512-byte buffer and passing the filled prefix to WriteMeasurementCommand. Send triggers a
 * batch once eight are queued, and Flush sends batches until the queue is empty. Cancellation
 * discards queued commands instead of sending them. The buffer is reused, so a batch span is valid
 * only until the next batch.
 */
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Collections.Concurrent;

namespace SolbeLor.BaseEngine.Engine;

internal class CommandPool {
    private readonly IEngineCommands engineCommands;
    private readonly Memory<Byte> commandBuffer;

    public int OutputCount => commandQueue.Count;
    public int CommandTransferCount { get; }

    private readonly ConcurrentQueue<ICommandDefinition> commandQueue = new();

    public CommandPool(IEngineCommands engineCommands) {
        this.engineCommands = engineCommands;

        CommandTransferCount = 8;
        commandBuffer = new Memory<Byte>(new Byte[64 * CommandTransferCount]);
    }

    public bool Send(ICommandDefinition commandDefinition) {
        Log.Write(() => $"{nameof(Send)}: {commandDefinition.CommandTime} @ {commandDefinition.CommandIndex}", "Command-Pool", LogLevel.Debug, this);

        commandQueue.Enqueue(commandDefinition);
        // The first seven Sends return true without transmitting; the eighth dequeues up to eight
        // commands and sends them as one batch.
        return commandQueue.Count < CommandTransferCount || SendBatch();
    }

    public bool Flush() {
        while (!commandQueue.IsEmpty) {
            // Once cancelled, the remaining commands are dequeued one at a time and discarded.
            if (engineCommands.Engine.CancellationToken.IsCancellationRequested) {
                // drain without sending
                commandQueue.TryDequeue(out _);
                continue;
            }

            if (!SendBatch())
                return false;
        }

        return true;
    }

    public void Clear() {
        while (!commandQueue.IsEmpty)
            commandQueue.TryDequeue(out _);
    }

    private bool SendBatch() {
        Span<Byte> commandSpan = GetNextBatch();

        // Cancellation and an empty batch count as success; an inactive engine returns false, and
        // the commands already dequeued for that batch are not requeued.
        return engineCommands.Engine.CancellationToken.IsCancellationRequested ||
               commandSpan.Length == 0 ||
               (engineCommands.Engine.IsActive && engineCommands.WriteMeasurementCommand(commandSpan));
    }

    private Span<Byte> GetNextBatch() {
        int commandBufferOffset = 0;
        int commandPacketIndex = 0;

        while (commandPacketIndex < CommandTransferCount && commandQueue.TryDequeue(out ICommandDefinition? commandDefinition)) {
            Log.Write(() => LogMessages.PreparingCommandBatch, "Command-Pool", LogLevel.Debug, this);

            // A command dequeued just before cancellation is dropped without being prepared.
            if (engineCommands.Engine.CancellationToken.IsCancellationRequested)
                break;

            // PrepareCommand gets all of the remaining buffer and returns the number of bytes it
            // wrote; null entries still count toward the eight-per-batch limit.
            if (commandDefinition != null) {
                Memory<Byte> commandBufferSlice = commandBuffer.Slice(commandBufferOffset);
                commandBufferOffset += commandDefinition.PrepareCommand(commandBufferSlice.Span);
            }

            ++commandPacketIndex;
        }

        return commandBuffer.Slice(0, commandBufferOffset).Span;
    }
}
