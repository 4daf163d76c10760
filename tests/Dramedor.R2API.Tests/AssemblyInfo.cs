// R2WorkerManager, R2SessionRegistry and Console are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
