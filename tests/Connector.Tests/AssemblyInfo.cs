// The library reads the cluster list within 50 ms. The stand-ins answer that in time only on a
// machine that is not busy starting other stand-ins and whose thread pool is not starved by the
// tests' blocking calls, so the test classes run one after another with threads ready.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Connector.Tests
{
    static class ThreadPoolWarmUp
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            System.Threading.ThreadPool.SetMinThreads(32, 32);
        }
    }
}
