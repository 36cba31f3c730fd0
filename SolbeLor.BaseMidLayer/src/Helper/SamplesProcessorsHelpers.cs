using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;

namespace SolbeLor.BaseMidLayer.Helper;

/// <summary>
/// Helpers shared by the samples processors.
/// </summary>
public static class SamplesProcessorsHelpers
{
    #region Methods

    /// <summary>
    /// Gets the processing state stored for <paramref name="key"/>, creating it with
    /// <paramref name="factory"/> if none exists yet.
    /// </summary>
    internal static ProcessingState<TProcessor> GetOrAddState<TKey, TProcessor>(
        this ConcurrentDictionary<TKey, ProcessingState> states,
        TKey key,
        Func<TProcessor> factory)
        where TProcessor : IDisposable
    {
        // The factory may run more than once under contention, and a discarded processor is not
        // disposed.
        ProcessingState state = states.GetOrAdd(key, _ => new ProcessingState<TProcessor>(factory()));

        // A key already holding a state of another processor type throws instead of being
        // replaced.
        return (state as ProcessingState<TProcessor>) ?? throw new InvalidOperationException(
            $"Existing state for key '{key}' has a different processor type ({state.GetType().Name})."
        );
    }

    /// <summary>
    /// Reduces the processed-samples counter of every processing state with a positive count by
    /// <paramref name="processedSamples"/> and frees that many samples from the front of task.Samples.
    /// </summary>
    internal static void ClearProcessedSamples(
        this MeasurementTask task,
        int processedSamples)
    {
        foreach (ProcessingState state in task.ProcessingStates.Values)
        {
            if (state is null || state.ProcessedSamples <= 0)
                continue;

            // The counter can go negative if processedSamples exceeds it, e.g. 3 - 5 = -2.
            state.ProcessedSamples -= processedSamples;
        }

        // Samples are freed after all counters shift, so counts stay aligned with the new front of
        // the buffer.
        task.Samples?.FreeFront(processedSamples);
    }
 #endregion

 #region Helpers

    /// <summary>
    /// Interface for a callback that processes a span of values.
    /// </summary>
    internal interface ISpanProcessor<T> : IDisposable
    {
        void Process(
            Span<T> span);
    }

    /// <summary>
    /// True when <paramref name="a"/> and <paramref name="b"/> are equal within an absolute
    /// tolerance or within a relative tolerance.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool NearlyEqual(
        this double a,
        double b,
        double relativeTolerance = 1e-12,
        double absoluteTolerance = 1e-15)
    {
        double diff = Math.Abs(a - b);

        // The absolute bound handles values near zero, where a relative bound collapses; e.g. 1e6
        // and 1e6+1e-7 differ by 1e-7, under 1e-12*1e6=1e-6.
        return diff <= absoluteTolerance || diff <= relativeTolerance * Math.Max(Math.Abs(a), Math.Abs(b));
    }
    #endregion

}
