// The secret store file beside the program and Console are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
