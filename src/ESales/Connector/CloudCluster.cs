/*
 * Connects to a hosted cluster whose layout is fetched over HTTPS from configuration servers. The
 * constructor parses the URL with cloud defaults and requires a user and a password. It prepares
 * one client per configuration server: either the servers named in the URL, or three built-in
 * hosts on port 35000. The base class calls GetCluster whenever its configuration is due for
 * refresh, and calls CreateClient for each query processor in the answer. Every client comes from
 * the injected factory with the same credentials and certificate setting.
 */
using System;
using System.Collections.Generic;
using Valnovo.Util.Java;
using System.Net;
using System.Linq;
using Valnovo.ESales.Connector;
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector {
    internal class CloudCluster : Cluster {

        /// <summary>
        /// Lets callers choose the HTTP client implementation; CloudConnector passes one that
        /// builds an HttpsClient.
        /// </summary>
        internal delegate IHttpClient HttpsClientFactory(string host, int port, string user, string password, bool ignoreCertificates);

        private readonly HttpsClientFactory _httpClientFactory;
        private readonly string _path;
        private readonly IEnumerable<IHttpClient> _configurationClients;

        internal CloudCluster(String url, bool useAsyncRequests, HttpsClientFactory httpClientFactory)
            : base(ClusterUri.Parse(url, ConnectorSettings.DefaultsForCloud(useAsyncRequests))) 
        {
            _httpClientFactory = httpClientFactory;
            if (string.IsNullOrEmpty(ClusterUri.User)) {
                throw new UriFormatException("A user must be specified.");
            }
            if (string.IsNullOrEmpty(ClusterUri.Password)) {
                throw new UriFormatException("A password must be specified.");
            }
            // With no path in the URL, a user u gives the path /accounts/u/cluster/https.
            _path = string.IsNullOrEmpty(ClusterUri.Path)
                ? String.Format("/accounts/{0}/cluster/https", ClusterUri.User)
                : ClusterUri.Path;
            if (ClusterUri.Servers.Any()) {
                _configurationClients = ClusterUri.Servers.Select(
                    s => CreateClient(s.Host, s.Port ?? DefaultPort, ClusterUri.User, ClusterUri.Password));
            } else {
                // Without servers in the URL, the failover fetch tries these built-in hosts in
                // this order, all on DefaultPort.
                _configurationClients = new[]{"cirrus.cloud.example", "stratus.cloud.example", "cumulus.cloud.example"}.Select(s =>
                    CreateClient(s, DefaultPort, ClusterUri.User, ClusterUri.Password));
            }
        }

        protected override RawClusterConfiguration GetCluster() {
            ConnectorSettings settings = ClusterUri.ConnectorSettings;
            // The fetch uses its own fixed timeout rather than the configured timeouts, and sends
            // the extra request header when the settings ask for it, as the cloud defaults do.
            var requestBuilder = GetCommonClusterRequestBuilder(_path, new RequestTimeout(1000, 1000), settings.SendExtraRequestHeader);
            var parameters = settings.Parameters;
            // The URL's parameter string travels in a header, with "none" when it is empty;
            // RawClusterConfiguration keeps any override header from the answer alongside the
            // content.
            return GetClusterWithFailover(
                requestBuilder.WithHeader("eSales-Connector-Settings", string.IsNullOrEmpty(parameters) ? "none" : parameters), _configurationClients);
        }
                
        /// <summary>
        /// The base class uses this for query processors from the fetched configuration, so they
        /// authenticate the same way as the configuration clients.
        /// </summary>
        protected override IHttpClient CreateClient(string host, int port) {
            return CreateClient(host, port, ClusterUri.User, ClusterUri.Password);
        }

        /// <summary>
        /// Filled in for any server, whether from the URL or from the fetched configuration, that
        /// has no port.
        /// </summary>
        protected sealed override int DefaultPort {
            get { return 35000; }
        }

        private IHttpClient CreateClient(string host, int port, string user, string password) {
            return _httpClientFactory(host, port, user, password, ClusterUri.IgnoreCertificates);
        }

    }

}
