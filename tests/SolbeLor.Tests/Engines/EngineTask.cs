/*
 * Test double for IEngineTask that the simulated engine fills for one command. Samples go into a
 * pooled buffer sized to the requested count. Settling is switched off, with zero settling samples
 * requested and an empty settling array.
 */
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common.Collections;

namespace SolbeLor.Tests.Engines;

/// <summary>A measurement task that only collects the samples of one command.</summary>
internal sealed class EngineTask(int commandIndex, int requestedSamplesCount) : IEngineTask
{
    public int CommandIndex { get; } = commandIndex;

    public int RequestedSamplesCount { get; set; } = requestedSamplesCount;

    public int ReceivedSamplesCount { get; set; }

    public PooledSegmentedBuffer<Sample> Samples { get; } = new(requestedSamplesCount);

    public bool HasFaultySample { get; set; }

    public int RequestedSettlingSamplesCount => 0;

    public int ReceivedSettlingSamplesCount { get; set; }

    public Sample[] SettlingSamples => [];

    public int DetectorValueChannel1 { get; set; }

    public int DetectorValueChannel2 { get; set; }

    /// <summary>
    /// Exact equality is used, not &gt;=. A task that received more samples than it requested does
    /// not count as complete.
    /// </summary>
    public bool IsComplete => ReceivedSamplesCount == RequestedSamplesCount;
}
