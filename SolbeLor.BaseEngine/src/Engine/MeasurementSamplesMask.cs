/*
 * Decodes one fixed-size measurement block from a raw pointer. LoadSamplesBlock reads the
 * signaling byte and the command number at fixed offsets, and classifies the signaling into a
 * block error and a phase-shift flag. It then converts 20 values into a reused buffer and splits
 * that buffer into current-command and previous-command parts. The properties hold the result of
 * the last call, and the caller reads them after it returns.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;

using static SolbeLor.BaseCommon.CommonDefinitions;
using static SolbeLor.BaseCommon.CommonBode500Definitions;
using static SolbeLor.BaseCommon.BaseCommonExtensions;

namespace SolbeLor.BaseEngine.Engine;

internal class MeasurementSamplesMask : IMeasurementSamplesMask
{
    public ushort CurrentCommandNumber { get; private set; }
    public byte Signaling { get; private set; }
    public CorruptSampleBlockReason? BlockError { get; private set; }
    public bool PhaseShiftError { get; private set; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool CheckSamplesBlockLength(in ReadOnlySequence<byte> samplesBlock)
        => samplesBlock.Length == CommonDefinitions.MeasurementBlockSize;

    public unsafe bool LoadSamplesBlock(byte* dataPointer,
                                        out Span<double> currentCommandAdcValues,
                                        out Span<double> previousCommandAdcValues,
                                        out ReadOnlySpan<ushort> detectorValues)
    {
        // This decoding never yields detector values.
        detectorValues = null;

        Signaling = *(dataPointer + 63);
        // HandleSignalingError strips the phase-shift bit before Signaling is used below.
        HandleSignalingError();

        CurrentCommandNumber = *(ushort*)(dataPointer + 61);
        // Such a block returns false with empty spans and no converted values, but BlockError and
        // PhaseShiftError are still set from its signaling.
        if (CurrentCommandNumber >= 65472 && Signaling == 15)
        {
            currentCommandAdcValues = default;
            previousCommandAdcValues = default;
            return false;
        }

        // valuesBuffer is reused, so the returned spans stay valid only until the next call.
        fixed (double* valuesPointer = valuesBuffer)
        {
            BufferListenerExtensions.ConvertToDouble(dataPointer + 1, valuesPointer, 20);
        }

        switch (Signaling)
        {
            case <= 9:
            {
                // Example: Signaling 4 gives commandCount 10, so values 10..19 are current and
                // 0..9 are previous. Signaling 9 gives 20, which leaves previous empty.
                var commandCount = 2 * (Signaling + 1);
                currentCommandAdcValues = valuesBuffer.AsSpan().Slice(20 - commandCount, commandCount);
                previousCommandAdcValues = valuesBuffer.AsSpan().Slice(0, 20 - commandCount);
                break;
            }
            case 15:
                currentCommandAdcValues = valuesBuffer.AsSpan();
                previousCommandAdcValues = default;
                break;
            // Any other signaling, including 10, yields no values but still returns true.
            default:
                currentCommandAdcValues = default;
                previousCommandAdcValues = default;
                break;
        }

        return true;
    }

    private void HandleSignalingError()
    {
        // Example: signaling 0x90 sets PhaseShiftError and becomes 0x10 once bit 7 is cleared.
        // That falls outside the accepted values and is classified as AdcFiFoOverflow.
        PhaseShiftError = Signaling.IsBitSet(7);
        if (PhaseShiftError)
            Signaling = Signaling.SetBit(false, 7);

        switch (Signaling)
        {
            case <= 10 or 15:
                BlockError = null;
                return;
            default:
                BlockError = CorruptSampleBlockReason.Unknown;
                break;
        }

        switch (Signaling)
        {
            // Bits are checked in order, so when several are set the lowest decides. With none of
            // them set, the error stays Unknown.
            case var _ when Signaling.IsBitSet(4):
                BlockError = CorruptSampleBlockReason.AdcFiFoOverflow;
                break;
            case var _ when Signaling.IsBitSet(5):
                BlockError = CorruptSampleBlockReason.SlaveFiFoOverflow;
                break;
            case var _ when Signaling.IsBitSet(6):
                BlockError = CorruptSampleBlockReason.SlaveFiFoNotSynchronized;
                break;
        }
    }

    private readonly double[] valuesBuffer = new double[20];
}
