/*
 * Gives a repeatable, seed-dependent order of clients: each is keyed by the SHA-1 of its host's
 * ASCII bytes, its port and the seed, and keys are compared byte by byte, so equal seeds give
 * equal orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Valnovo.ESales.Connector {
internal class LoadBalancerPermutator : ILoadBalancerPermutator {
  public IEnumerable<BlockableClient> Permutation(IEnumerable<BlockableClient> source, int seed) {
    var sha1 = SHA1.Create();

    return source.OrderBy(c => sha1.ComputeHash((Encoding.ASCII.GetBytes(c.Client.GetHost()).Concat(BitConverter.GetBytes(c.Client.GetPort()))).Concat(BitConverter.GetBytes(seed)).ToArray()), new ByteArrayComparer());
  }

  /// <summary>
  /// Compares two byte arrays for ascending order.
  /// </summary>
  private class ByteArrayComparer : IComparer<byte[]> {
    public int Compare(byte[] x, byte[] y) {
      var minLength = Math.Min(x.Length, y.Length);
      for (var i = 0; i < minLength; i++) {
        if (x[i] != y[i]) {
          // Bytes widen to int, so the difference stays within -255..255.
          return x[i] - y[i];
        }
      }
      return x.Length - y.Length;
    }
  }
}
}
