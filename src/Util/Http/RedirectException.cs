/*
 * An IOException that may carry the URL to redirect to. RedirectTo returns that URL, or null when
 * none was given, and ToString appends it after a space when it is present.
 */
using System.IO;

namespace Valnovo.Util.Http
{
    public class RedirectException : IOException
    {
        private readonly string _url;

        public RedirectException(string msg)
            : this(msg, null)
        {
        }

        public RedirectException(string msg, string url)
            : base(msg)
        {
            _url = url;
        }

        public string RedirectTo()
        {
            return _url;
        }

        public override string ToString()
        {
            return base.ToString() + (_url == null ? "" : " " + _url);
        }
    }
}
