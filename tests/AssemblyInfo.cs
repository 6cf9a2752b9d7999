using Xunit;

// The dispatcher, the Revit stand-in's external events and the settings home are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
