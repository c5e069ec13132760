using Xunit;

// Windows Forms timers and message pumping belong to one thread
[assembly: CollectionBehavior(DisableTestParallelization = true)]
