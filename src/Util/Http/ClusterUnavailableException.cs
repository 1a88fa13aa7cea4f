using System;
using System.IO;

namespace Valnovo.Util.Http
{
    /// <summary>
    /// Every attempt to reach a server of the cluster failed; the last failure is the inner
    /// exception, where there was one.
    /// </summary>
    public class ClusterUnavailableException : IOException
    {
        internal ClusterUnavailableException()
            : base("No server of the cluster could be reached")
        {
        }

        internal ClusterUnavailableException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
