using Xunit;

// The parts share process-wide state (the service locator, the file logger, pipes and the
// stand-ins' state files), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
