using Xunit;

// The program's settings, log folder and terminal table are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
