/*
 * Parses the Bode500 measurement blocks received from the device, one block per LoadSamplesBlock
 * call after CheckSamplesBlockLength has accepted its length. Each block carries an error flag, a
 * seven-bit package counter, the command number, two detector words and a run of ADC values, which
 * are converted into a reused double buffer. The expected counter is carried between calls to
 * detect blocks arriving out of order, and Reset clears it.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Embedded.Engine.Interfaces;
using SolbeLor.Tools.Common.Logging;
using static SolbeLor.BaseCommon.CommonBode500Definitions;
using static SolbeLor.BaseCommon.CommonDefinitions;

// ReSharper disable RedundantUnsafeContext

namespace SolbeLor.Bode500.Engine;

/// <inheritdoc cref="IEmbeddedMeasurementSamplesMask" />
internal unsafe class Bode500SamplesMask : IEmbeddedMeasurementSamplesMask
{
    /// <summary>
    /// Reused for every block. The span returned as currentCommandAdcValues points into it, so its
    /// contents are only valid until the next LoadSamplesBlock call.
    /// </summary>
    private readonly double[] valuesBuffer = new double[168];
    /// <summary>
    /// Counter value the next block should carry, in the range 0-127.
    /// </summary>
    private byte expectedPackageIndex;

    /// <inheritdoc />
    public ushort CurrentCommandNumber { get; private set; }

    /// <inheritdoc />
    public CorruptSampleBlockReason? BlockError { get; private set; }

    /// <inheritdoc />
    public bool PhaseShiftError => false;

    /// <inheritdoc />
    public void Reset()
    {
        // Only the counter is cleared; BlockError and CurrentCommandNumber keep their last values
        // until the next block is loaded.
        this.expectedPackageIndex = 0;
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    bool IMeasurementSamplesMask.CheckSamplesBlockLength(in ReadOnlySequence<byte> samplesBlock) => this.CheckSamplesBlockLength(samplesBlock);

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool CheckSamplesBlockLength(in ReadOnlySequence<byte> samplesBlock)
    {
        // Exact match only; any shorter or longer block is refused.
        return samplesBlock.Length == CommonBode500Definitions.MeasurementBlockSize;
    }

    /// <inheritdoc />
    public bool LoadSamplesBlock(byte* dataPointer, out Span<double> currentCommandAdcValues, out Span<double> previousCommandAdcValues, out ReadOnlySpan<ushort> detectorValues)
    {
        // Bode500 blocks carry no data for the previous command, so this is always empty.
        previousCommandAdcValues = default;

        var errorStatus = *dataPointer;
        // Bit 0 of the status byte marks a missing package; a clear bit also clears the error left
        // by the previous block.
        this.BlockError = (errorStatus & 1) != 1 ? null : CorruptSampleBlockReason.PackageNotReceived;
        this.CurrentCommandNumber = *(ushort*) (dataPointer + 1);
        // Command number 0 means the block carries no data. The status error has already been
        // recorded, the counter is left untouched, and the caller gets false with empty spans.
        if (this.CurrentCommandNumber == 0)
        {
            // no data
            currentCommandAdcValues = default;
            detectorValues = default;
            return false;
        }

        // The remaining seven bits are the package counter, 0-127.
        var currentPackageIndex = errorStatus >> 1;
        // A counter of 0 skips the check, so a block with index 0 is accepted whatever was
        // expected. Any other mismatch overrides PackageNotReceived with WrongOrder.
        if (currentPackageIndex > 0 && currentPackageIndex != this.expectedPackageIndex)
        {
            Log.Write(() => $"{nameof(this.expectedPackageIndex)}: {currentPackageIndex} != {this.expectedPackageIndex}", LogCategories.DataCollector, LogLevel.Error, method: nameof(LoadSamplesBlock));
            this.BlockError = CorruptSampleBlockReason.WrongOrder;
        }

        // Resynchronizes on the received counter even after a mismatch, wrapping after 127:
        // receiving 127 makes 0 the expected value next.
        this.expectedPackageIndex = (byte) ((currentPackageIndex + 1) & 127);

        Log.Write(() => $"{nameof(currentPackageIndex)}: {currentPackageIndex} @ {this.CurrentCommandNumber}", LogCategories.Hardware, LogLevel.Trace, this);

        // Mask values
        detectorValues = new ReadOnlySpan<ushort>((void*) (dataPointer + 3), 2);

        // spus data
        var channel1Count = *(dataPointer + 7) * 2; // *2 - switching from word to byte
        // Byte 7 holds the count in words and is doubled into a count of values; for example, 40
        // becomes 80. A count above the 168-element buffer is cut to 168 and logged.
        if (channel1Count > this.valuesBuffer.Length)
        {
            Log.Write(() => $"{nameof(channel1Count)}: {channel1Count} > {this.valuesBuffer.Length}", LogCategories.DataCollector, LogLevel.Error, method: nameof(LoadSamplesBlock));
            channel1Count = this.valuesBuffer.Length;
        }

        fixed (double* valuesPtr = this.valuesBuffer)
        {
            // Converts channel1Count values, starting at byte 8 of the block, into the pinned
            // buffer.
            BufferListenerExtensions.ConvertToDouble(dataPointer + 8, valuesPtr, channel1Count);
        }

        // A count of 0 gives an empty span, while the method still returns true.
        currentCommandAdcValues = new Span<double>(this.valuesBuffer, 0, channel1Count);

        return true;
    }
}
