using Xunit;

// The program keeps its data in static state (App, AppManager.Current, MainViewModel.Current), so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
