/*
 * Removes DC offset and slow drift from both channels of a task's samples in place with a
 * first-order recursive high-pass: each sample has the running DC estimate subtracted, then the
 * estimate moves a fraction δ toward the corrected value. Execute walks the sample buffer segment
 * by segment with a live cursor, then any partial tail, and carries the two estimates across
 * segments so the filter runs as one continuous pass. The SSE2 path handles both channels at once
 * in one vector and computes the same update as the scalar path. Fewer samples than requested
 * raises MissingSamplesException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Collections;

namespace SolbeLor.BaseMidLayer.SamplesProcessors;

/// <summary>
/// This class is used for compensating the low frequency bug effect
/// </summary>
public sealed class HighPassFilter : ISamplesProcessor
{


    /// <summary>
    /// Smoothing factor for the high-pass filter
    /// The bug of the hardware is a high-pass filter with a time constant tau of 1 second,
    /// the reason to use it is to remove VDC and slowly moving common mode
    /// </summary>
    private readonly double δ;

    #region ctor



    /// <param name="fSAdc">sampling frequency of adc</param>
    public HighPassFilter(double fSAdc)
    {
        // δ = T / τ · 1 / (1 + T/2) with τ = 1. For example, fSAdc = 1000 gives T = 0.001 and δ ≈
        // 0.0009995, an effective time constant of about T/δ ≈ 1 s.
        double T = 1 / fSAdc;
        δ = T / 1 * (1 / (1 + T / 2));
    }

    #endregion
    #region Implementation of ITaskProcessor

    /// <inheritdoc />
    public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
    {
        return 0;
    }

    /// <inheritdoc />
    public (bool?, IProcessingState?) Execute(MeasurementTask task, IProcessingState? previousState)
    {
        // Estimates start at zero on each call, so the first sample passes unchanged and the
        // filter settles over about one time constant.
        double channel1 = 0;
        double channel2 = 0;
        
        bool useSse = Sse2.IsSupported;

        PooledSegmentedBuffer<Sample>.LiveWritableSpanCursor cursor = task.Samples.GetLiveCursor(0);
        while (cursor.TryMoveNext(out Span<Sample> span))
        {
            if (useSse)
            {
                ProcessDataSimd(span, ref channel1, ref channel2);
            }
            else
            {
                ProcessDataScalar(span, ref channel1, ref channel2);
            }
        }

        if (cursor.TryGetTailPartial(out Span<Sample> tail))
        {
            if (useSse)
            {
                ProcessDataSimd(tail, ref channel1, ref channel2);
            }
            else
            {
                ProcessDataScalar(tail, ref channel1, ref channel2);
            }
        }

        // This check comes after the whole pass, so samples already in the buffer are filtered
        // before the shortfall is reported.
        if (cursor.YieldedElements < task.RequestedSamplesCount)
        {
            throw new MissingSamplesException(nameof(HighPassFilter));
        }

        return (true, null);
    }

    #endregion

    #region Private Methods

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ProcessDataScalar(Span<Sample> span, ref double channel1, ref double channel2)
    {
        for (int i = 0; i < span.Length; i++)
        {
            ref Sample sample = ref span[i];

            // Subtract VDC from sample and store it
            double v1 = sample.Channel1 - channel1;
            double v2 = sample.Channel2 - channel2;
            sample.Channel1 = v1;
            sample.Channel2 = v2;

            // Update total VDC for the next sample
            channel1 += δ * (v1 - channel1);
            channel2 += δ * (v2 - channel2);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe void ProcessDataSimd(Span<Sample> span, ref double channel1, ref double channel2)
    {
        Vector128<double> vdc = Vector128.Create(channel1, channel2);
        Vector128<double> invδ = Vector128.Create(δ);
        bool hasFma = Fma.IsSupported;
        Vector128<double> oneMinusδ = default;

        if (hasFma)
        {
            oneMinusδ = Vector128.Create(1 - δ);
        }

        fixed (Sample* p = &MemoryMarshal.GetReference(span))
        {
            int len = span.Length;
            Sample* currentElement = p;

            for (int i = 0; i < len; i++)
            {
                // Reads the first two doubles of each Sample as one vector, with Channel1 in
                // element 0 and Channel2 in element 1, the same order vdc was built in.
                double* xPtr = (double*)currentElement;

                Vector128<double> samples = Sse2.LoadVector128(xPtr);
                Vector128<double> corrected = Sse2.Subtract(samples, vdc);
                Sse2.Store(xPtr, corrected);

                if (hasFma)
                {
                    Vector128<double> corrDelta = Sse2.Multiply(invδ, corrected);
                    // (1 − δ)·vdc + δ·corrected is algebraically the same update as vdc +
                    // δ·(corrected − vdc) in the other branch and in the scalar path.
                    vdc = Fma.MultiplyAdd(oneMinusδ, vdc, corrDelta);
                }
                else
                {
                    Vector128<double> diff = Sse2.Subtract(corrected, vdc);
                    Vector128<double> delta = Sse2.Multiply(invδ, diff);
                    vdc = Sse2.Add(vdc, delta);
                }

                currentElement++;
            }
        }

        channel1 = vdc.GetElement(0);
        channel2 = vdc.GetElement(1);
    }
    #endregion
}
