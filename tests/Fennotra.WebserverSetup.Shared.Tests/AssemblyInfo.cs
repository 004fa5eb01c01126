using Xunit;

// The tests share the FennotraRepo variable and VariableName.FennotraSoftwareDirectory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
