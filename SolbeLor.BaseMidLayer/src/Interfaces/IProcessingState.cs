/*
 * Disposable state whose ref-returned counters let callers update them in place.
 */
using System;

namespace SolbeLor.BaseMidLayer.Interfaces;

public interface IProcessingState : IDisposable
{
    ref int ProcessedSamples { get; }

    ref int ProcessedComplexSamples { get; }
}
