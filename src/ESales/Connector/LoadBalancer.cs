using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector {
/**
 * Class for handling set of available servers in load balanced way.
 * 
 * 
 * Servers may be blocked to avoid retrying all servers for a request when all servers are down.
 * 
 * Public methods are thread safe.
 */
internal class LoadBalancer {

    private readonly BlockableClient[] _blockableClients;
    private readonly ILoadBalancerPermutator _permutator;

    /**
     * @param clients Cluster. Must not be null or empty. Clients may not be null.
     */
    public LoadBalancer(ConnectorSettings connectorSettings, IEnumerable<IHttpClient> clients) : this(connectorSettings, clients.ToArray()){
    }

    /**
     * For testing. Use random algorithm to choose which client should be the main one.
     * 
     * @param clients Cluster. Must not be null or empty. Clients may not be null.
     */
    private LoadBalancer(ConnectorSettings connectorSettings, params IHttpClient[] clients) : this(null, connectorSettings, clients) {
    }

    /**
     * For testing.
     * 
     * @param clients Cluster. Must not be null or empty. Clients may not be null.
     */
    public LoadBalancer(ILoadBalancerPermutator permutator, ConnectorSettings connectorSettings, params IHttpClient[] clients) {
        if (clients == null) {
            throw new ArgumentNullException("clients");
        }
        if (!clients.Any()) {
            throw new ArgumentException("Cluster is empty.");
        }
        if (clients.Any(t => t == null)) {
            throw new ArgumentException("Clients may not be null.");
        }
        this.ConnectorSettings = connectorSettings;
        _blockableClients = clients.Select(c => new BlockableClient(c, connectorSettings)).ToArray();
        _permutator = permutator ?? new LoadBalancerPermutator();
    }

    internal ConnectorSettings ConnectorSettings { get; private set; }

    /// <summary>
    /// Valid indexes are 0 to the cluster size minus one; any other index yields false and a null
    /// client instead of throwing.
    /// </summary>
    public bool TryGetClient(int i, out IHttpClient client) {
        if (i >= 0 && i < _blockableClients.Count()) {
            client = _blockableClients[i].Client;
            return true;
        }
        client = null;
        return false;
    }

    /**
     * Load balanced send.
     * 
     * @return Result of sending the request.
     * @throws Valnovo.Util.Http.ClusterUnavailableException If none of the clients could be reached after trying the given number of times.
     */
    public Stream Send(RequestBuilder requestBuilder, IDictionary<string, string> arguments) {
        var body = requestBuilder.GetBody();
        Exception ex = null;
        // The permutation is seeded from the session key, so requests of the same session start
        // from the same server order while different sessions spread over the cluster.
        var preferredClients = new PreferredClients(_permutator.Permutation(_blockableClients, GetSeed(arguments)));
        int attempt = 0;
        // Attempts stop early when a request body cannot be rewound, since a partly consumed body
        // could not be resent; a null body never stops the loop.
        foreach (var blockableClient in preferredClients.Next(ConnectorSettings.MaximumAttempts).TakeWhile(client => body == null || body.Rewind())) {
            try {
                // The attempt number is passed to the builder before each try, so each retry can
                // build its own request.
                return blockableClient.Client.Send(requestBuilder.Attempt(attempt++, ConnectorSettings.MaximumAttempts).Build()).Stream;
            } // Exceptions thrown by client. Handle these by retrying or declaring cluster as down.
            catch(BadServerException e) {
                // Only a 503 reply blocks the server; other server errors are remembered and the
                // next client is tried without blocking.
                if (e.Message.StartsWith("503")) { //Service Unavailable
                    blockableClient.Block();
                }
                ex = e;
            }
            catch (RedirectException e) {
                var m = e.Message;
                // A 302 or 307 redirect blocks the server and counts as a failed attempt; any
                // other redirect propagates to the caller.
                if (m.StartsWith("307") || m.StartsWith("302")) {
                    blockableClient.Block();
                    ex = e;
                } else {
                    throw;
                }
            }
            catch (BadRequestException) {
                throw; // Cluster is up. Request must be malformed in some way. Must be propagated.
            }
            catch(Exception e) {
                // Any other failure, such as a connection error, blocks the server and moves on to
                // the next attempt.
                blockableClient.Block();
                ex = e;
            }
        }
        // The last failure is kept as the inner exception; with no failure, for example when the
        // body could not be rewound, a bare exception is thrown.
        if (ex != null) {
            throw new ClusterUnavailableException(ex.Message, ex);
        } else {
            throw new ClusterUnavailableException();
        }
    }

    /// <summary>
    /// Wraps one permutation of the cluster and yields up to a given number of clients, preferring
    /// unblocked ones.
    /// </summary>
    private class PreferredClients {
        private readonly BlockableClient[] _clients;

        public PreferredClients(IEnumerable<BlockableClient> clients) {
            _clients = clients.ToArray();
        }

        /** Get the next available (not blocked) client after the last one chosen. Or, if all clients are blocked, get the next in sequence. */
        public IEnumerable<BlockableClient> Next(int count) {
            var index = -1;
            for (var i = 0; i < count; ++i) {
                // The first unblocked client after the last chosen one in permutation order is
                // chosen, wrapping round, so each further attempt moves on to the next client.
                var available = _clients.Select((candidate, position) => new {index = position, client = candidate})
                    .OrderBy(pc => (pc.index - index - 1 + _clients.Length) % _clients.Length).FirstOrDefault(pc => !pc.client.IsBlocked());
                BlockableClient client;
                if (available != null) {
                    index = available.index;
                    client = available.client;
                } else {
                    // With every client blocked, the index advances from the last chosen position,
                    // cycling through the cluster; starting at -1 gives 0, 1, 2 and so on,
                    // wrapping by the modulo.
                    ++index; // No client available at the moment. Activate next in sequence.
                    client = _clients[index % _clients.Length];
                }
                yield return client;
            }
        }
    }

    /**
    * For normal use.
    */
    private static int GetSeed(IDictionary<string, string> arguments) {
        string s;
        // A missing session key or null arguments hash the empty string, so all such requests
        // share one seed.
        if (arguments == null || !arguments.TryGetValue("session_key", out s)) {
            s = "";
        }
        return s.GetHashCode();
    }
}
}
