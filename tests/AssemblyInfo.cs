using Xunit;

// The mod keeps static state (the store, the index, the settings), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
