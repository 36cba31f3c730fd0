/*
 * Event data naming why a sample block was judged corrupt, defaulting to Unknown; subclasses can
 * change Reason through its protected setter.
 */
using SolbeLor.BaseCommon.ResourceLibrary;
using System;

namespace SolbeLor.BaseEngine.Engine;

public class CorruptSampleBlockEventArgs : EventArgs {
    public CorruptSampleBlockReason Reason { get; protected set; }

    public CorruptSampleBlockEventArgs(CorruptSampleBlockReason reason = CorruptSampleBlockReason.Unknown) {
        Reason = reason;
    }

    public override string ToString() => $"{LogMessages.EngineErrors}: {Reason}";
}
