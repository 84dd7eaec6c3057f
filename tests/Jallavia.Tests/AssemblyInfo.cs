using Xunit;

// The tests run one at a time: camera captures and trainings work against time limits that a busy
// machine, with other tests running beside them, overran.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
