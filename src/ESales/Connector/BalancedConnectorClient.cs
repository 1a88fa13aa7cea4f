/*
 * Wraps a load balancer with one method per HTTP verb and timeout class. Each method builds a
 * request and hands it to the balancer together with the same argument map. The timeout and the
 * extra-header flag are read from the balancer's connector settings on every call, so a change in
 * those settings applies to the next request. Each method returns the balancer's response stream,
 * and nothing here closes it.
 */
using System;
using System.Collections.Generic;

using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector
{
    class BalancedConnectorClient
    {
        private readonly LoadBalancer _balancer;

        public BalancedConnectorClient(LoadBalancer balancer)
        {
            _balancer = balancer;
        }

        /// <summary>
        /// Short GET with optional custom headers. The arguments go both into the builder and to
        /// Send, so the balancer sees the map the request was built from.
        /// </summary>
        public System.IO.Stream GetShort(String path, IDictionary<string, string> arguments, IDictionary<string, string> customHeaders = null)
        {
            return _balancer.Send(RequestBuilder.Create(HttpMethod.Get, path, RequestTimeout.GetShort(Timeouts), SendExtraRequestHeader)
                                                .Arguments(arguments)
                                                .CustomHeaders(customHeaders),
                                  arguments);
        }

        /// <summary>
        /// The long and very long GETs differ only in the timeout taken from Timeouts, and neither
        /// takes custom headers.
        /// </summary>
        public System.IO.Stream GetLong(String path, IDictionary<string, string> arguments)
        {
            return _balancer.Send(RequestBuilder.Create(HttpMethod.Get, path, RequestTimeout.GetLong(Timeouts), SendExtraRequestHeader)
                                                .Arguments(arguments),
                                  arguments);
        }

        public System.IO.Stream GetVeryLong(String path, IDictionary<string, string> arguments)
        {
            return _balancer.Send(RequestBuilder.Create(HttpMethod.Get, path, RequestTimeout.GetVeryLong(Timeouts), SendExtraRequestHeader)
                                                .Arguments(arguments),
                                  arguments);
        }

        public System.IO.Stream PostShort(String path, IDictionary<string, string> arguments, IDictionary<string, string> customHeaders = null)
        {
            // Passes a null body, making this overload a bodiless short POST.
            return PostShort(path, arguments, customHeaders, null);
        }

        public System.IO.Stream PostShort(String path, IDictionary<string, string> arguments, IDictionary<string, string> customHeaders, IInputSource body)
        {
            return _balancer.Send(RequestBuilder.Create(HttpMethod.Post, path, RequestTimeout.PostShort(Timeouts), SendExtraRequestHeader)
                                                .Arguments(arguments)
                                                .CustomHeaders(customHeaders)
                                                .Body(body),
                                  arguments);
        }

        /// <summary>
        /// Only the very long POST takes a compression mode; a null mode is passed to Compression
        /// as it is.
        /// </summary>
        public System.IO.Stream PostVeryLong(String path, IDictionary<string, string> arguments, IInputSource body, CompressionMode? mode = null)
        {
            return _balancer.Send(RequestBuilder.Create(HttpMethod.Post, path, RequestTimeout.PostVeryLong(Timeouts), SendExtraRequestHeader)
                                                .Arguments(arguments)
                                                .Body(body)
                                                .Compression(mode),
                                  arguments);
        }

        /// <summary>
        /// Read through the balancer on each access rather than cached at construction.
        /// </summary>
        Timeouts Timeouts
        {
            get { return _balancer.ConnectorSettings.Timeouts; }
        }

        bool SendExtraRequestHeader
        {
            get { return _balancer.ConnectorSettings.SendExtraRequestHeader; }
        }
    }
}
