using Xunit;

// The sample project, the database settings, Rhino's active document and the dialog hooks are
// static and shared, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
