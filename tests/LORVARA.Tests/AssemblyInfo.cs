using Xunit;

// The drivers block thread-pool threads while they wait for a device; tests in parallel would starve the pool.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
