/*
 * Describes how a raw sample block from the device is checked and unpacked. A length check runs on
 * the byte sequence, and an unsafe load splits the bytes into ADC values for the current and
 * previous command plus detector values. Error states are reported through BlockError and
 * PhaseShiftError.
 */
using System;
using System.Buffers;

namespace SolbeLor.BaseEngine.Engine.Interfaces
{
    internal interface IMeasurementSamplesMask
    {
        ushort CurrentCommandNumber { get; }

        CorruptSampleBlockReason? BlockError { get; }

        bool PhaseShiftError { get; }

        bool CheckSamplesBlockLength(in ReadOnlySequence<byte> samplesBlock);

        unsafe bool LoadSamplesBlock(byte* dataPointer, out Span<double> currentCommandAdcValues,
            out Span<double> previousCommandAdcValues, out ReadOnlySpan<ushort> detectorValues);
    }
}
