/*
 * Gives out one shared connector per cloud URL and async flag. Instances live in a static
 * dictionary guarded by a lock on that dictionary. Get only looks up an existing connector.
 * GetOrCreate builds a CloudCluster and a connector the first time a key is seen. The public
 * overloads create clients with the HttpsClient factory, while the internal overloads accept a
 * different client factory.
 */
using System;
using System.Collections.Generic;
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector {
    public class CloudConnector : Connector {

        /// <summary>
        /// Entries are never removed, so a connector stays in use for the rest of the process.
        /// </summary>
        private static readonly Dictionary<ConnectorKey, CloudConnector> Connectors = new Dictionary<ConnectorKey, CloudConnector>();
        private static readonly CloudCluster.HttpsClientFactory HttpsClientFactory = (host, port, user, password, ignoreCertificates) => new HttpsClient(host, port, user, password, ignoreCertificates);

        private readonly CloudCluster _cloudCluster;

        private CloudConnector(CloudCluster cluster)
            : base(cluster) {
            _cloudCluster = cluster;
        }

        public static CloudConnector Get(String url) {
            return Get(url, ConnectorSettings.ASYNC_REQUESTS_DEFAULT);
        }

        /// <summary>
        /// Returns null when GetOrCreate has not yet been called for this URL and flag.
        /// </summary>
        public static CloudConnector Get(String url, bool asyncHealthCheck) {
            var connectorKey = new ConnectorKey(url, asyncHealthCheck);
            lock (Connectors) {
                CloudConnector cloudConnector;
                return Connectors.TryGetValue(connectorKey, out cloudConnector) ? cloudConnector : null;
            }
        }

        public static CloudConnector GetOrCreate(String url) {
            return GetOrCreate(url, ConnectorSettings.ASYNC_REQUESTS_DEFAULT);
        }

        public static CloudConnector GetOrCreate(String url, bool asyncHealthCheck) {
            return GetOrCreate(url, HttpsClientFactory, asyncHealthCheck);
        }

        internal static CloudConnector GetOrCreate(String url, CloudCluster.HttpsClientFactory clientFactory)
        {
            return GetOrCreate(url, clientFactory, ConnectorSettings.ASYNC_REQUESTS_DEFAULT);
        }

        /// <summary>
        /// If the CloudCluster constructor throws, for example on a missing user or password,
        /// nothing is stored and the next call tries again. For a key that already exists, the
        /// given factory is ignored and the stored connector is returned.
        /// </summary>
        internal static CloudConnector GetOrCreate(String url, 
                                                CloudCluster.HttpsClientFactory clientFactory, 
                                                bool asyncHealthCheck) {
            var connectorKey = new ConnectorKey(url, asyncHealthCheck);
            lock (Connectors) {
                CloudConnector cloudConnector;
                if (!Connectors.TryGetValue(connectorKey, out cloudConnector)) {
                    var cluster = new CloudCluster(url, asyncHealthCheck, clientFactory);
                    Connectors.Add(connectorKey, cloudConnector = new CloudConnector(cluster));
                }
                return cloudConnector;
            }
        }

        /// <summary>
        /// Delegates to the cluster, which refreshes its configuration first and throws
        /// IndexOutOfRangeException for an unknown index.
        /// </summary>
        internal IHttpClient GetClient(int i) {
            return _cloudCluster.GetClient(i);
        }

    }
}
