// Several tests point RuntimePaths at temporary folders through environment variables and the
// launcher display redirects Console, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
