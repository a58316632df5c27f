using Xunit;

// The connection string of the code under test is one static setting: test classes that set it must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
