/*
 * Fluent builder that collects the HTTP method, path, timeout, query arguments, headers, body and
 * compression mode, then produces a Request. For retries, Attempt is called before Build: it
 * recomputes the timeout from the base for that attempt number and, when the extra header is
 * enabled, writes an eSales-Request header describing timeouts and attempt count. Headers are
 * written into the existing custom header dictionary when one is set, so a dictionary handed to
 * CustomHeaders is modified in place. Order matters: calling CustomHeaders after WithHeader or
 * Attempt replaces the dictionary and discards the headers added earlier.
 */
using System;
using System.Collections.Generic;
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector
{
    internal class RequestBuilder
    {

        internal const string ESalesRequestHeader = "eSales-Request";
        private readonly HttpMethod _method;
        private readonly string _path;
        private readonly RequestTimeout _baseTimeout;

        /// <summary>
        /// Starts equal to the base timeout and changes only in Attempt; Build always uses this
        /// value.
        /// </summary>
        private RequestTimeout _resultTimeout;

        private IDictionary<string, string> _arguments;
        private IDictionary<string, string> _customHeaders;
        private IInputSource _body;
        private CompressionMode _compressionMode;

        private ExtraRequestHeaderDelegate _extraRequestHeaderDelegate;

        /// <summary>
        /// Receives the current custom headers and returns the dictionary to use afterwards, which
        /// may be a newly created one when null was passed.
        /// </summary>
        public delegate IDictionary<string, string> ExtraRequestHeaderDelegate(RequestTimeout timeout, int attempt, int maxAttempts, IDictionary<string, string> customHeaders = null);

        public static RequestBuilder Create(HttpMethod method, string path, RequestTimeout timeout, bool sendExtraRequestHeader)
        {
            return new RequestBuilder(method, path, timeout).SendExtraRequestHeader(sendExtraRequestHeader);
        }

        public static RequestBuilder Create(HttpMethod method, string path, RequestTimeout timeout)
        {
            return new RequestBuilder(method, path, timeout);
        }

        private RequestBuilder(HttpMethod method, string path, RequestTimeout baseTimeout)
        {
            _method = method;
            _path = path;
            _baseTimeout = baseTimeout;
            _resultTimeout = baseTimeout;
        }

        public RequestBuilder SendExtraRequestHeader(bool sendExtraRequestHeader)
        {
            //ReSharper disable once ConditionIsAlwaysTrueOrFalse
            if (sendExtraRequestHeader) {
                // Enabling stores ExtraRequestHeader so each Attempt call adds the attempt header;
                // disabling leaves Attempt adjusting only the timeout.
                _extraRequestHeaderDelegate = ExtraRequestHeader;
            } else {
                _extraRequestHeaderDelegate = null;
            }
            return this;
        }

        public RequestBuilder Arguments(IDictionary<string, string> arguments)
        {
            _arguments = arguments;
            return this;
        }

        public RequestBuilder CustomHeaders(IDictionary<string, string> customHeaders)
        {
            _customHeaders = customHeaders;
            return this;
        }

        public RequestBuilder Body(IInputSource body)
        {
            _body = body;
            return this;
        }
        public RequestBuilder Compression(CompressionMode? compression)
        {
            // A null compression argument means no compression.
            _compressionMode = compression ?? CompressionMode.None;
            return this;
        }

        public RequestBuilder Attempt(int attempt, int maxAttempts)
        {

            // Always derived from the base timeout rather than the previous result, so repeated
            // Attempt calls for successive retries do not compound adjustments.
            _resultTimeout = _baseTimeout.AdjustForAttempt(attempt);
            if (_extraRequestHeaderDelegate != null) {
                // The header is rewritten on every attempt; the dictionary indexer replaces the
                // previous value instead of adding a second entry.
                _customHeaders = _extraRequestHeaderDelegate(_resultTimeout, attempt, maxAttempts, _customHeaders);
            }
            return this;
        }

        public Request Build()
        {
            return new Request(
                _method,
                _path,
                _resultTimeout,
                _arguments,
                _customHeaders,
                _body,
                _compressionMode
            );
        }

        public IInputSource GetBody()
        {
            return _body;
        }

        // Header names are not case-sensitive.
        // Additional request headers. The syntax for these additional headers is as follows:
        // extra-headers=  ( extra-header )* 
        // extra-header = header-name LWS [ extra-header-params ] CR LF
        // extra-header-params=  ( parameter ";" | parameter CR LF LWS )* parameter

        private static IDictionary<string, string> ExtraRequestHeader(RequestTimeout timeout, int attempt, int maxAttempts, IDictionary<string, string> customHeaders = null)
        {
            customHeaders = AddHeader(ESalesRequestHeader,
                AttemptHeaderValue(timeout, attempt, maxAttempts),
                customHeaders
            );
            return customHeaders;
        }

        private static IDictionary<string, string> AddHeader(string headerName, string headerValue, IDictionary<string, string> customHeaders)
        {
            // A new dictionary is created only when none exists; otherwise the given one is
            // mutated. Keys use the default Dictionary comparer, so names differing only in letter
            // case become separate entries.
            if (customHeaders == null) {
                customHeaders = new Dictionary<string, String>();
            }
            customHeaders[headerName] = headerValue;
            return customHeaders;
        }

        private static string AttemptHeaderValue(RequestTimeout timeout, int attempt, int maxAttempts)
        {
            // The attempt index is zero-based but shown one-based: attempt 0 of 3 with timeouts
            // rendering as 2000 and 3000 yields connect=2000;read=3000;attempt=1/3.
            return $"connect={timeout.Connect};read={timeout.Read};attempt={attempt+1}/{maxAttempts}";
        }

        /// <summary>
        /// Replaces any header already stored under exactly this name.
        /// </summary>
        public RequestBuilder WithHeader(string headerName, string headerValue)
        {
            _customHeaders = AddHeader(headerName, headerValue, _customHeaders);
            return this;
        }
    }
}
