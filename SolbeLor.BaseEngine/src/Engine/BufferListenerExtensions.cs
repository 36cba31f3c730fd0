/*
 * Moves bytes from a device into a System.IO.Pipelines Pipe, hands them to a processor in
 * fixed-size blocks, and widens packed 3-byte samples to doubles. FillPipeAsync is the writer side
 * and ReadPipeAsync the reader side; they share only the Pipe, and the reader leaves its loop once
 * the writer completes. ConvertToDouble picks the widest vector path the CPU offers and finishes
 * the leftover samples one by one through ThreeBytesToInt32.
 */
using SolbeLor.BaseCommon;
using System;
using System.Buffers;
using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeLor.BaseEngine.Engine;

public static class BufferListenerExtensions {
    /// <summary>
    /// GetMemory returns at least bufferSize bytes, so readFromDevice may receive a larger buffer
    /// than requested; the loop runs until the device returns no data, the token is cancelled, or
    /// the reader stops consuming.
    /// </summary>
    public static async Task FillPipeAsync(this Pipe pipe, int bufferSize, Func<Memory<byte>, CancellationToken, Task<int>> readFromDevice, CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            Memory<byte> buffer = pipe.Writer.GetMemory(bufferSize);
            int readBytes = await readFromDevice(buffer, cancellationToken).ConfigureAwait(false);

            // A count of zero or less ends the stream; bytes read just as cancellation arrives are
            // dropped because Advance is never called for them.
            if (readBytes <= 0 || cancellationToken.IsCancellationRequested)
                break;

            pipe.Writer.Advance(readBytes);

            FlushResult flushResult = await pipe.Writer.FlushAsync(cancellationToken).ConfigureAwait(false);

            // IsCompleted here means the reader has completed, so further writes would have no
            // consumer.
            if (flushResult.IsCompleted || flushResult.IsCanceled)
                break;
        }

        // Completing the writer is what makes the reader's ReadResult report IsCompleted, which
        // ends ReadPipeAsync.
        await pipe.Writer.CompleteAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Cuts the available bytes into whole blocks; with bufferBlockSize 1024 and 2500 bytes
    /// buffered, two blocks go to dataProcessor and 452 bytes stay in the pipe, ahead of the next
    /// incoming data.
    /// </summary>
    public static async Task ReadPipeAsync(this Pipe pipe, ActionIn<ReadOnlySequence<byte>> dataProcessor, int bufferBlockSize, CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            ReadResult readResult = await pipe.Reader
                .ReadAsync(cancellationToken)
                .ConfigureAwait(false);

            ReadOnlySequence<byte> bufferContents = readResult.Buffer;

            // Each slice points into pipe memory that is released after AdvanceTo, so the
            // processor must copy any bytes it wants to keep.
            while (bufferContents.Length >= bufferBlockSize && !cancellationToken.IsCancellationRequested) {
                dataProcessor.Invoke(bufferContents.Slice(0, bufferBlockSize));
                bufferContents = bufferContents.Slice(bufferBlockSize);
            }

            // Marks only the whole blocks as consumed; a partial block still pending when the
            // writer completes is never passed to the processor.
            pipe.Reader.AdvanceTo(bufferContents.Start);

            if (readResult.IsCompleted || readResult.IsCanceled)
                break;
        }

        await pipe.Reader.CompleteAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Rounds the length down to a multiple of 4096 by masking the low 12 bits: 10000 &amp; 4095 =
    /// 1808, giving 8192 bytes; any length under 4096 yields an empty buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Memory<byte> AlignTo4096Bytes(this Memory<byte> buffer) {
        int length = buffer.Length;
        int remainder = length & 4095;

        return remainder == 0 ? buffer : buffer.Slice(0, length - remainder);
    }

    /// <summary>
    /// Reads samplesCount packed 3-byte samples from source and writes samplesCount doubles to
    /// target, each equal to the sample times 256. On x86 the 16-wide loop runs first and the
    /// 8-wide loop takes what it leaves, so 29 samples split as 16, 8 and 5 scalar; on ARM64 they
    /// split as 28 in groups of four and 1 scalar.
    /// </summary>
    [SkipLocalsInit]
    public static unsafe void ConvertToDouble(byte* source, double* target, int samplesCount) {
        int i = 0;

#pragma warning disable S907
#pragma warning disable S1699

        if (Avx2.IsSupported) {
            while (i + 16 <= samplesCount) {
                int v1 = ThreeBytesToInt32(source);
                int v2 = ThreeBytesToInt32(source + 3);
                int v3 = ThreeBytesToInt32(source + 6);
                int v4 = ThreeBytesToInt32(source + 9);
                int v5 = ThreeBytesToInt32(source + 12);
                int v6 = ThreeBytesToInt32(source + 15);
                int v7 = ThreeBytesToInt32(source + 18);
                int v8 = ThreeBytesToInt32(source + 21);
                int v9 = ThreeBytesToInt32(source + 24);
                int v10 = ThreeBytesToInt32(source + 27);
                int v11 = ThreeBytesToInt32(source + 30);
                int v12 = ThreeBytesToInt32(source + 33);
                int v13 = ThreeBytesToInt32(source + 36);
                int v14 = ThreeBytesToInt32(source + 39);
                int v15 = ThreeBytesToInt32(source + 42);
                int v16 = ThreeBytesToInt32(source + 45);
                source += 48;
                i += 16;

                // Four ints per 128-bit vector are widened to four doubles; every int32 converts
                // to double exactly.
                Vector128<int> v128A = Vector128.Create(v1, v2, v3, v4);
                Vector128<int> v128B = Vector128.Create(v5, v6, v7, v8);
                Vector128<int> v128C = Vector128.Create(v9, v10, v11, v12);
                Vector128<int> v128D = Vector128.Create(v13, v14, v15, v16);

                Vector256<double> d256A = Avx.ConvertToVector256Double(v128A);
                Vector256<double> d256B = Avx.ConvertToVector256Double(v128B);
                Vector256<double> d256C = Avx.ConvertToVector256Double(v128C);
                Vector256<double> d256D = Avx.ConvertToVector256Double(v128D);

                // Avx.Store does not require target to be 32-byte aligned.
                Avx.Store(target, d256A);
                Avx.Store(target + 4, d256B);
                Avx.Store(target + 8, d256C);
                Avx.Store(target + 12, d256D);
                target += 16;
            }
        }

        if (Avx.IsSupported) {
            while (i + 8 <= samplesCount) {
                int v1 = ThreeBytesToInt32(source);
                int v2 = ThreeBytesToInt32(source + 3);
                int v3 = ThreeBytesToInt32(source + 6);
                int v4 = ThreeBytesToInt32(source + 9);
                int v5 = ThreeBytesToInt32(source + 12);
                int v6 = ThreeBytesToInt32(source + 15);
                int v7 = ThreeBytesToInt32(source + 18);
                int v8 = ThreeBytesToInt32(source + 21);
                source += 24;
                i += 8;

                Vector128<int> v128A = Vector128.Create(v1, v2, v3, v4);
                Vector128<int> v128B = Vector128.Create(v5, v6, v7, v8);

                Vector256<double> d256A = Avx.ConvertToVector256Double(v128A);
                Vector256<double> d256B = Avx.ConvertToVector256Double(v128B);

                Avx.Store(target, d256A);
                Avx.Store(target + 4, d256B);
                target += 8;
            }
        }
        else if (AdvSimd.IsSupported && AdvSimd.Arm64.IsSupported) {
            while (i + 4 <= samplesCount) {
                int v1 = ThreeBytesToInt32(source);
                int v2 = ThreeBytesToInt32(source + 3);
                int v3 = ThreeBytesToInt32(source + 6);
                int v4 = ThreeBytesToInt32(source + 9);
                source += 12;
                i += 4;

                Vector128<int> vectorInt = Vector128.Create(v1, v2, v3, v4);
                // AdvSimd has no direct int32-to-double conversion here, so lanes 0 and 1 and
                // lanes 2 and 3 are first sign-extended to int64.
                Vector128<long> vectorLower = AdvSimd.SignExtendWideningLower(vectorInt.GetLower());
                Vector128<long> vectorUpper = AdvSimd.SignExtendWideningUpper(vectorInt);
                Vector128<double> vectorDoubleLower = AdvSimd.Arm64.ConvertToDouble(vectorLower);
                Vector128<double> vectorDoubleUpper = AdvSimd.Arm64.ConvertToDouble(vectorUpper);

                Unsafe.Write(target, vectorDoubleLower.GetElement(0));
                Unsafe.Write(target + 1, vectorDoubleLower.GetElement(1));
                Unsafe.Write(target + 2, vectorDoubleUpper.GetElement(0));
                Unsafe.Write(target + 3, vectorDoubleUpper.GetElement(1));
                target += 4;
            }
        }

#pragma warning restore S907
#pragma warning restore S1699

        // Handles the samples left over by the vector loops, or every sample when no vector path
        // is available.
        while (i < samplesCount) {
            *target++ = ThreeBytesToInt32(source);
            i++;

            source += 3;
        }
    }

    /// <summary>
    /// Copies the whole sequence into target and returns all of target, not just the filled part;
    /// the copy throws if target is shorter than the sequence.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Span<T> CopyToAndReturn<T>(this ReadOnlySequence<T> source, Span<T> target) {
        source.CopyTo(target);
        return target;
    }

    /// <summary>
    /// Joins bytes 0–1 (read as a native-order UInt16) and byte 2 into a 24-bit value, then shifts
    /// it left by 8 so bit 23 becomes the sign bit: bytes 00 00 80 give -2147483648, bytes FF FF 7F
    /// give 2147483392.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe int ThreeBytesToInt32(byte* dataPointer) {
        uint low = Unsafe.ReadUnaligned<UInt16>(dataPointer);
        uint high = dataPointer[2];
        return ((int)((high << 16) | low)) << 8;
    }
}
