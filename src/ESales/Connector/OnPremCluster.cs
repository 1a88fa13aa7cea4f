/*
 * Represents an on-premise cluster whose URL is parsed with on-premise default settings, and whose
 * HTTP clients all come from the injected factory, including those the base class asks for through
 * CreateClient. The constructor rejects a null factory and any user or password in the URL, then
 * maps each listed server to a client, using port 35810 when a server gives none. GetCluster
 * passes those configuration clients and a request builder for /esales/cluster to the base class's
 * GetClusterWithFailover.
 */
using Valnovo.Util.Http;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valnovo.ESales.Connector {

internal class OnPremCluster : Cluster {

    internal delegate IHttpClient HttpClientFactory(string host, int port);

    private readonly HttpClientFactory _httpClientFactory;
    private readonly IEnumerable<IHttpClient> _configurationClients;

    public OnPremCluster(string url, HttpClientFactory httpClientFactory, bool useAsyncRequests) : base(ClusterUri.Parse(url, ConnectorSettings.DefaultsForOnPrem(useAsyncRequests))) {
        if (httpClientFactory == null) {
            throw new System.ArgumentNullException("httpClientFactory");
        }
        this._httpClientFactory = httpClientFactory;
        if (!string.IsNullOrEmpty(ClusterUri.User) || !string.IsNullOrEmpty(ClusterUri.Password)) {
            throw new UriFormatException("UserInfo may not be specified for on-premise clusters.");
        }
        // Select is deferred, so the factory runs again each time this sequence is enumerated.
        _configurationClients = ClusterUri.Servers.Select(s => _httpClientFactory(s.Host, s.Port ?? DefaultPort));
    }

    protected override IHttpClient CreateClient(string host, int port) {
        return _httpClientFactory(host, port);
    }

    protected sealed override int DefaultPort {
        get {return 35810;}
    }

    protected override RawClusterConfiguration GetCluster() {
        return GetClusterWithFailover(GetCommonClusterRequestBuilder("/esales/cluster", new RequestTimeout(50, 50), ClusterUri.ConnectorSettings.SendExtraRequestHeader), _configurationClients);
    }
}
}
