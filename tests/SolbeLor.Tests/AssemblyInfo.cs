using Xunit;

// The parts keep process-wide state (the log sink, the settings files); the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
