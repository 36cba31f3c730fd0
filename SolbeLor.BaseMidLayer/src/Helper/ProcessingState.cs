using System.Runtime.CompilerServices;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Helper;

/// <summary>
/// Base for per-key processing state; counters are exposed by reference so callers can update them
/// in place without a copy.
/// </summary>
internal abstract class ProcessingState : IProcessingState, IDisposable
{
    #region Fields

    private int processedSamples;
    private int processedComplexSamples;
    #endregion

    #region Properties

    /// <summary>
    /// Returning a ref lets callers write the field directly, e.g. ProcessedSamples -= n changes
    /// this instance.
    /// </summary>
    public ref int ProcessedSamples
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => ref this.processedSamples;
    }

    public ref int ProcessedComplexSamples
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => ref this.processedComplexSamples;
    }
    #endregion

    #region Disposal

    public abstract void Dispose();
    #endregion
}

/// <remarks>
/// Implements IDisposable as a resource scope: disposing the state forwards to the wrapped processor.
/// </remarks>
internal sealed class ProcessingState<TProcessor>(TProcessor processor)
    : ProcessingState
    where TProcessor : IDisposable
{
    #region Fields

    private TProcessor processor = processor;
    #endregion

    #region Properties

    /// <summary>
    /// Returned by ref so a struct processor is mutated in place rather than as a copy.
    /// </summary>
    public ref TProcessor Processor
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => ref this.processor;
    }
    #endregion

    #region Disposal

    /// <summary>Forwards to the wrapped processor's own disposal (assumes the sole consumer owns it).</summary>
    public override void Dispose()
    {
        // Value-type processors are never null, so they are always disposed; reference types only
        // when set.
        if (typeof(TProcessor).IsValueType || this.processor is not null)
            this.processor.Dispose();
    }
    #endregion
}
