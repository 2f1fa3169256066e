using Xunit;

// Harmony patches and the plug-in's Instance are per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
