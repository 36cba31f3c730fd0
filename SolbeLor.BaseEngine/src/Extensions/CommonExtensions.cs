/*
 * Internal helpers for the engine: pipe settings sized to one buffer block, packing of a command
 * definition into a raw byte buffer, and a two-state toggle on bytes.
 */
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using System;
using System.Buffers;
using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolbeLor.BaseEngine.Extensions
{
    public static class CommonExtensions
    {
        #region Methods
        #region Internal
        /// <summary>
        /// Segments are rented from the shared pool and are at least one block long. Reader and
        /// writer continuations run on the thread pool, not a captured synchronization context. The
        /// value -1 keeps the library's default pause and resume thresholds.
        /// </summary>
        internal static PipeOptions GetDefaultPipeOptions(this IEngine engine, int bufferBlockSize) =>
            new(pool: MemoryPool<byte>.Shared,
                readerScheduler: PipeScheduler.ThreadPool,
                writerScheduler: PipeScheduler.ThreadPool,
                pauseWriterThreshold: -1,
                resumeWriterThreshold: -1,
                minimumSegmentSize: bufferBlockSize,
                useSynchronizationContext: false);

        internal static unsafe int PrepareCommand(this ICommandDefinition commandDefinition, Span<byte> buffer, ushort signalLevelDds, uint configBitsToWrite)
        {
            // Each field is stored through a raw pointer in the machine's native byte order at
            // offsets 0, 2, 4, 8, 10 and 14. The stores make no length check, so the span must
            // hold at least the 32 bytes this method reports.
            fixed (byte* p = &MemoryMarshal.GetReference(buffer))
            {
                *(ushort*)p = commandDefinition.CommandIndex;
                *(int*)(p + 2) = (int)commandDefinition.CommandTime;
                *(uint*)(p + 4) = (uint)commandDefinition.SourceDdsFrequency;
                *(ushort*)(p + 8) = signalLevelDds;
                *(uint*)(p + 10) = (uint)commandDefinition.LocalOscillatorDdsFrequency;
                *(int*)(p + 14) = (int)configBitsToWrite;
            }

            // 32 is the command length handed back to the caller, not a count of the bytes stored
            // above.
            return 32;
        }

        /// <summary>
        /// Returns two values by toggling the input switch
        /// </summary>
        /// <param name="value">value to be toggled</param>
        /// <param name="firstValue">first value</param>
        /// <param name="secondValue">second value</param>
        /// <returns></returns>
        internal static byte Toggle(this byte value, byte firstValue = 0b0, byte secondValue = 0xff)
        {
            var toggleValues = string.Format(Exceptions.ValueMustBeOneOfTwo, firstValue, secondValue);

            // Example with the defaults: 0 becomes 0xff, 0xff becomes 0, and 5 throws with the
            // message formatted above.
            if (value != firstValue && value != secondValue)
            {
                throw new ArgumentException(toggleValues);
            }

            //toggle value
            return value == firstValue
                ? secondValue
                : firstValue;
        }
        #endregion
        #endregion
    }
}
