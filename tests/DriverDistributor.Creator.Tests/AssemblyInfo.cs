using Xunit;

// The view models talk through the one Messenger.Default, so tests must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
