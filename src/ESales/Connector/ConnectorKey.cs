/*
 * Serves as a hash key made of a URL and an async-request flag. Two keys are equal only when the
 * URL strings match ordinally and the flags match.
 */
using System;

namespace Valnovo.ESales.Connector
{
    public class ConnectorKey
    {
        private readonly string _url;
        private readonly bool _useAsyncRequests;

        public ConnectorKey(string url, bool useAsyncRequests)
        {
            // Rejecting a null url here lets Equals and GetHashCode call into _url without null
            // checks.
            if (url == null)
            {
                throw new ArgumentNullException();
            }
            _useAsyncRequests = useAsyncRequests;
            _url = url;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ConnectorKey))
            {
                return false;
            }
            ConnectorKey connectorKey = (ConnectorKey)obj;
            return this._useAsyncRequests == connectorKey._useAsyncRequests && this._url.Equals(connectorKey._url);
        }

        public override int GetHashCode()
        {
            // Adds 1 when async and 0 otherwise, so the same URL hashes one higher with async on,
            // and equal keys always hash alike.
            return _url.GetHashCode() + Convert.ToInt32(_useAsyncRequests);
        }

    }
}
