using System;
using System.Collections.Generic;
using System.IO;
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector {
/**
 * <b>This class is deprecated. Please use {@link NetConnectorSync} and {@link NetConnectorAsync} preferably.</b><br/>
 * @see NetConnectorSync
 * @see NetConnectorAsync
 */
public class OnPremConnector : Connector {

    /// <summary>
    /// One connector per URL and async flag; every access is guarded by locking this dictionary.
    /// </summary>
    private static readonly Dictionary<ConnectorKey, OnPremConnector> Connectors = new Dictionary<ConnectorKey, OnPremConnector>();

    private static readonly OnPremCluster.HttpClientFactory HttpClientFactory = (host, port) => new HttpClient(host, port);

    private readonly OnPremCluster _onpremCluster;

    /** Use one of the getOrCreate methods instead to prevent multiple instances of Connector running with the same cluster.. */
    private OnPremConnector(OnPremCluster cluster) : base(cluster) {
        _onpremCluster = cluster;
    }

    /**
    * Get the connector for a cluster that it has been constructed prevously. If not connection to cluster described by the URL string is exists null will be returned.
    *
    * @param url URL to the cluster given as http://host:port (multiple ports and hosts separated by ',')
    * @return The connector or null.
    * @see getOrCreate
    * @see destroy
    */
    public static OnPremConnector Get(string url) {
        return Get(url, ConnectorSettings.ASYNC_REQUESTS_DEFAULT);
    }

    /**
    * Get the connector for a cluster that it has been constructed prevously. If not connection to cluster described by the URL string is exists null will be returned.
    *
    * @param url URL to the cluster given as http://host:port (multiple ports and hosts separated by ',')
    * @param asyncHealthCheck Flag to control if requests sent by connector are asynchronous or not. (for true use .NET runtime 4.5.1+)
    * @return The connector or null.
    * @see getOrCreate
    * @see destroy
    */
    public static OnPremConnector Get(string url, bool asyncHealthCheck) {
        // The async flag is part of the key, so the same URL with a different flag gives a
        // different connector.
        var connectorKey = new ConnectorKey(url, asyncHealthCheck);
        lock (Connectors) {
            OnPremConnector connector;
            return Connectors.TryGetValue(connectorKey, out connector) ? connector : null;
        }
    }

    /**
    * Get the connector for a cluster. If this connector not have been constructed previously it will be create and all subsequest calls with the same URL will return the same connector object.
    *
    * @param url URL to the cluster given as http://host:port (multiple ports and hosts separated by ',')
    * @return The connector of the cluster.
    * @see get
    */
    public static OnPremConnector GetOrCreate(string url) {
        return GetOrCreate(url, ConnectorSettings.ASYNC_REQUESTS_DEFAULT);
    }

    /**
    * Get the connector for a cluster. If this connector not have been constructed previously it will be create and all subsequest calls with the same URL will return the same connector object.
    *
    * @param url URL to the cluster given as http://host:port (multiple ports and hosts separated by ',')
    * @param asyncHealthCheck Flag to control if requests sent by connector are asynchronous or not. (for true use .NET runtime 4.5.1+)
    * @return The connector of the cluster.
    * @see get
    */
    public static OnPremConnector GetOrCreate(string url, bool asyncHealthCheck) {
        return GetOrCreate(url, HttpClientFactory, asyncHealthCheck);
    }

    internal static OnPremConnector GetOrCreate(string url, OnPremCluster.HttpClientFactory httpClientFactory) {
        return GetOrCreate(url, httpClientFactory, ConnectorSettings.ASYNC_REQUESTS_DEFAULT);
    }

    /// <summary>
    /// Lookup and creation happen under one lock, so concurrent callers for the same key get the
    /// same instance.
    /// </summary>
    internal static OnPremConnector GetOrCreate(string url, OnPremCluster.HttpClientFactory httpClientFactory, bool asyncHealthCheck) {
        var connectorKey = new ConnectorKey(url, asyncHealthCheck);
        lock (Connectors) {
            OnPremConnector connector;
            if (!Connectors.TryGetValue(connectorKey, out connector)) {
                // Parsing the URL happens here, so a malformed URL throws before anything is added
                // to the registry.
                var cluster = new OnPremCluster(url, httpClientFactory, asyncHealthCheck);
                Connectors.Add(connectorKey, connector = new OnPremConnector(cluster));
            }
            return connector;
        }
    }

    /// <summary>Initialize or synchronize connector. This will cause the connector to be blocked for the duration of the route scans</summary>
    /// <param name="ignore">Will skip initialization and setting up of routes</param>
    public void Synchronize(bool ignore) {
        var arguments = new ArgMap();
        if (ignore) {
            arguments["ignore"] = "true";
        }

        // Blocks until the long running response has been read completely.
        using (var stream = _onpremCluster.Post("/esales/cluster/synchronize", arguments, null)) {
            ReadLongQueryResponse(stream);
        }
    }

    [Obsolete("Use QueryStatistics instead.")]
    public string QueryStatisics(int idx) {
        return QueryStatistics(idx);
    }

    /// <summary>Get the query statistics from the specified node.</summary>
    /// <param name="nodeIndex">The node to get the query statistics for.</param>
    /// <returns>The query statistics as an HTML script-document</returns>
    public string QueryStatistics(int nodeIndex) {
        // Queries one node directly, without load balancing or retries.
        var client = _onpremCluster.GetClient(nodeIndex);
        var requestBuilder = RequestBuilder.Create(HttpMethod.Get, "/querystats/display", RequestTimeout.GetShort(_cluster.ConnectorSettings.Timeouts));
        var arguments = new ArgMap {
            {"_xsl", ""}
        };

        using (var querystats = new StreamReader(client.Send(requestBuilder.Arguments(arguments).Build()).Stream)) {
            return querystats.ReadToEnd();
        }
    }

    /// <summary>Defragment the data of the connector</summary>
    public void Defragment() {
        var arguments = new ArgMap();

        using (var stream = _onpremCluster.Post("/esales/cluster/defrag", arguments, null)) {
            ReadLongQueryResponse(stream);
        }
    }

    /// <summary>Get names of attribute types available on this connector.</summary>
    /// <returns>Attribute types</returns>
    /// <seealso cref="Valnovo.ESales.Connector.Path.WithAttributeType">Create panel selecting route attribute of a specific type.</seealso>
    public IList<string> AvailableAttributeTypes() {
        using (var inputStream = _onpremCluster.Get("/esales/attribute_types", NoArguments)) {
            return new TypeParser().Parse(inputStream);
        }
    }

    /** Returns the empty list. Scan rules are no longer used. */
    [Obsolete("No longer serves any purpose.")]
    public IList<string> AvailableScanRules() {
        return new List<string>();
    }

    /** Returns the empty list. String rules are no longer used. */
    [Obsolete("No longer serves any purpose.")]
    public IList<string> AvailableStringRules() {
        return new List<string>();
    }

    /// <summary>Get attributes of products available on this connector</summary>
    /// <returns>Product attributes</returns>
    public IList<string> AvailableProductAttributes() {
        var arguments = new ArgMap();
        using (var inputStream = _onpremCluster.Get("/esales/attributes", arguments)) {
            var parser = new AttributeParser();
            parser.Parse(inputStream);
            return parser.ProductAttributes;
        }
    }

    /// <summary>Get attributes of ads available on this connector</summary>
    /// <returns>Ad attributes</returns>
    public IList<string> AvailableAdAttributes() {
        var arguments = new ArgMap();
        using (var inputStream = _onpremCluster.Get("/esales/attributes", arguments)) {
            var parser = new AttributeParser();
            parser.Parse(inputStream);
            return parser.AdAttributes;
        }
    }

    public static OnPremConnector DefineCluster(string clusterString) {
        // Only the first entry before a ';' is used, and it must be exactly host:port; for
        // "a:1;b:2" the request goes to a on port 1.
        var hostAndPort = clusterString.Split(new[] {';'})[0].Split(new[] {':'});
        if (hostAndPort.Length != 2) {
            throw new ArgumentException("Invalid cluster string");
        }
        int port;
        // Accepted ports are 1 to 65535.
        if (!int.TryParse(hostAndPort[1], out port) || port < 1 || port > 65535) {
            throw new ArgumentException("Invalid cluster string");
        }

        var httpClient = HttpClientFactory(hostAndPort[0], port);
        var arguments = new ArgMap();
        arguments["cluster"] = clusterString;

        // Uses a default timeout set, since no connector settings exist before the cluster is
        // defined.
        var response = httpClient.Send(RequestBuilder.Create(HttpMethod.Post, "/esales/cluster/define_cluster", RequestTimeout.PostShort(new Timeouts())).Arguments(arguments).Build());
        using (response) {
            ReadLongQueryResponse(response.Stream);
        }
        // Registers the connector under the full cluster string, with the default async flag.
        return GetOrCreate(clusterString);
    }

    public string TestPanel(string panelXml, string panel, string role, Dictionary<string, string> arguments) {
        // The test session key is added first, so SafeAdd behaviour decides whether a
        // caller-supplied session_key or role can change it.
        var map = new ArgMap {{ "session_key", "TEST"}};
        foreach ( var entry in arguments) {
            map.SafeAdd(entry.Key, entry.Value);
        }
        map.SafeAdd("role", role);
        map.SafeAdd("panels", panelXml);
        // The panel name is appended to the path and the panel XML is sent as the panels argument.
        return _onpremCluster.GetSlowAsString("/esales/test/panels" + panel, map);
    }
}
}
