using Xunit;

// The tests share process-wide environment variables (XDG_DATA_HOME and the stand-ins' settings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
