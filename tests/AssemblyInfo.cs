using Xunit;

// Several tests share the static MsrLib kernel, the thread pool and the local database; run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
