// The stand-ins answer the cluster list within the library's 50 ms only on a machine that is not
// busy starting other stand-ins, so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
