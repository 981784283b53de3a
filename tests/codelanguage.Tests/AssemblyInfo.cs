using Xunit;

// TypeRegistry and WorldRegistry are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
