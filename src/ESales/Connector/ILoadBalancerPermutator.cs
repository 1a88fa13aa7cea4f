/*
 * Reorders a sequence of BlockableClient instances based on an integer seed.
 */
using System.Collections.Generic;

namespace Valnovo.ESales.Connector
{

    interface ILoadBalancerPermutator
    {
        IEnumerable<BlockableClient> Permutation(IEnumerable<BlockableClient> source, int seed);
    }
}
