using Xunit;

// Many jobs share process-wide state (the one wait window, the areas DB cache, static settings, the one R
// session): the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
