using Xunit;

// Settings, StatDictionary, Register and TrackLibrary are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
