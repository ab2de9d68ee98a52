using Xunit;

// The program keeps process-wide state (registry-backed singletons, the running server), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
