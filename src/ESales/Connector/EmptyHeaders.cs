/*
 * Supplies one shared Headers instance that answers null for every header name; it is held in a
 * nested static class, so the runtime creates it only once.
 */
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector  
{
    internal class EmptyHeaders : Headers
    {
        public static Headers Instance {
            get { return LazyWrap.Instance; }
        }

        public string Get(string headerName)
        {
            return null;
        }

        private static class LazyWrap {
            internal static readonly EmptyHeaders Instance = new EmptyHeaders();
        }
    }
}
