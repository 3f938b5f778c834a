using Xunit;

// The engine stand-in keeps one scene and one clock for the whole process, as the engine does,
// so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
