/*
 * Keeps a load-balanced set of query-processor clients current and routes every request through
 * it. Each request method first calls RefreshConfiguration. Once the refresh time has passed, that
 * fetches a cluster description through the subclass's GetCluster, rebuilds the LoadBalancer only
 * when the description changed, and then hands the request to Request.Balanced. Refreshes normally
 * come every 50 seconds, and run in the background when async requests are on; once 10 seconds
 * overdue, callers block until a fetch finishes. _confLock serialises fetches, and ongoingUpdate
 * keeps at most one non-blocking refresh in flight.
 */
using System;
using System.Collections.Generic;
using Valnovo.Util.Java;
using System.Threading;
using System.Linq;
using Valnovo.Util.Http;
using System.IO;
using System.Text;

namespace Valnovo.ESales.Connector
{
    /// <summary>Backend cluster which handles sessions with the server.</summary>
    internal abstract class Cluster
    {

        /// <summary>
        /// A successful fetch schedules the next one 50 s later and a failed one 25 s later. Past
        /// the due time plus the 10 s tolerance, the configuration counts as too stale to keep
        /// serving from.
        /// </summary>
        private static readonly TimeSpan RefreshConfigurationPeriod = TimeSpan.FromSeconds(50);
        private static readonly TimeSpan ShortRefreshConfigurationPeriod = TimeSpan.FromSeconds(25);
        private static readonly TimeSpan RefreshConfigurationTolerance = TimeSpan.FromSeconds(10);

        /// <summary>
        /// 1 while a non-blocking refresh is queued or running, 0 otherwise; it is changed only
        /// through Interlocked.
        /// </summary>
        private int ongoingUpdate = 0;

        private DateTime _timeToRefreshConfiguration;
        private readonly object _confLock = new object();
        /// <summary>
        /// The last raw description applied; each fetch is compared with it, so an unchanged answer
        /// keeps the existing LoadBalancer and its clients.
        /// </summary>
        private RawClusterConfiguration _currentConfiguration;
        /// <summary>
        /// Null until the first successful fetch; IsConfigurationNotInitialized tests exactly this.
        /// </summary>
        private LoadBalancer _loadBalancer;

        /// <summary>
        /// Creates a cluster.
        /// </summary>
        /// <param name="clusterUri">An RFC 2396 compliant URI specifying the initial configuration</param>
        protected Cluster(ClusterUri clusterUri)
        {
            ClusterUri = clusterUri;
            // MinValue puts the first request past the tolerance already, so the first fetch
            // always runs synchronously on the caller's thread.
            _timeToRefreshConfiguration = DateTime.MinValue;
        }

        public CompressionMode CompressionMode {
            get { return ClusterUri.CompressionMode; }
        }

        protected ClusterUri ClusterUri { get; private set; }

        internal ConnectorSettings ConnectorSettings {
            get { return ClusterUri.ConnectorSettings; }
        }


        protected abstract RawClusterConfiguration GetCluster();

        protected abstract IHttpClient CreateClient(String host, int port);

        internal Stream Post(string path, ArgMap args, IInputSource body) {
            RefreshConfiguration();
            return Request.Balanced(_loadBalancer).PostVeryLong(path, args, body);
        }

        /// <summary>
        /// Imports always go to the fixed import path and pass the caller's compression mode for
        /// the body.
        /// </summary>
        internal Stream Import(ArgMap args, IInputSource body, CompressionMode mode) {
            RefreshConfiguration();
            return Request.Balanced(_loadBalancer).PostVeryLong("/esales/cluster/import", args, body, mode);
        }

        internal void Notify(String slashType,
            Dictionary<String, String> arguments,
            Dictionary<String, String> customHeaders) {
            RefreshConfiguration();
            // A null slashType posts to /esales/notifications itself; any other value is appended
            // as it stands, so it must begin with a slash.
            var path = String.Format("/esales/notifications{0}", slashType ?? "");
            // The empty using disposes the response stream at once, since the body of a
            // notification answer is not read.
            using (Request.Balanced(_loadBalancer).PostShort(path, arguments, customHeaders)) {}
        }

        internal Stream QueryPanel(String panel,
            Dictionary<String, String> arguments,
            Dictionary<String, String> customHeaders) {
            RefreshConfiguration();
            // The panel is appended directly, so it is expected to begin with a slash, whereas
            // QueryDynamicPage adds its own slash.
            return Request.Balanced(_loadBalancer).GetShort("/esales/panels" + panel, arguments, customHeaders);
        }

        internal Stream QueryDynamicPage(String path, ArgMap args, ArgMap customHeaders, String encodedBody) {
            RefreshConfiguration();
            return Request.Balanced(_loadBalancer).PostShort("/esales/dynamic_page/" + path, args, customHeaders,
                new StringInputSource(encodedBody));
        }

        internal Stream Get(String path, Dictionary<String, String> arguments) {
            RefreshConfiguration();
            return Request.Balanced(_loadBalancer).GetShort(path, arguments);
        }

        internal Stream GetSlow(String path) {
            return GetSlow(path, new Dictionary<String, String>());
        }

        /// <summary>
        /// Uses the long timeout class; GetSlow(path) calls this with an empty argument map.
        /// </summary>
        internal Stream GetSlow(String path, Dictionary<String, String> arguments) {
            RefreshConfiguration();
            return Request.Balanced(_loadBalancer).GetLong(path, arguments);
        }

        internal String GetSlowAsString(String path, Dictionary<String, String> arguments) {
            return GetStreamContents(GetSlow(path, arguments));
        }

        internal Stream Report(String path, Dictionary<String, String> arguments) {
            RefreshConfiguration();
            return Request.Balanced(_loadBalancer).GetVeryLong(path, arguments);
        }

        /// <summary>
        /// Returns one query processor's client by index, after a refresh. It throws
        /// IndexOutOfRangeException when there is no LoadBalancer yet or the LoadBalancer has no
        /// client at that index.
        /// </summary>
        internal IHttpClient GetClient(int i) {
            RefreshConfiguration();
            lock (this) {
                IHttpClient client;
                if (_loadBalancer == null || !_loadBalancer.TryGetClient(i, out client)) {
                    throw new IndexOutOfRangeException("No such query processor");
                }
                return client;
            }
        }

        /// <summary>
        /// Runs on every request and does nothing before the due time. The due time is read without
        /// _confLock, so several threads can reach TryUpdateConfiguration together.
        /// </summary>
        protected void RefreshConfiguration() {
            DateTime currentTime = DateTime.Now;
            if (currentTime >= _timeToRefreshConfiguration) {
                TryUpdateConfiguration(currentTime);
            }
        }

        /// <summary>
        /// Example: a fetch that succeeds at t=0 is due again at t=50. A call at t=55 wins the
        /// CompareExchange and refreshes, on a pool thread once a LoadBalancer exists and async
        /// requests are on, while other callers keep the current one. A call at t=60 or later
        /// blocks in UpdateStaleConfiguration instead.
        /// </summary>
        private void TryUpdateConfiguration(DateTime currentTime) {
            if (IsConfigurationTooStale(currentTime)) {
                UpdateStaleConfiguration(currentTime);
            } else if (Interlocked.CompareExchange(ref ongoingUpdate, 1, 0) == 0) {
                // Until a configuration is in use, a failed update must reach the caller, not a
                // pool thread, so it runs on the caller's thread.
                if (this.ConnectorSettings.UseAsyncRequests && !IsConfigurationNotInitialized()) {
                    ThreadPool.QueueUserWorkItem(UpdateConfiguration);
                } else {
                    UpdateConfiguration(null);
                }
            }
        }

        /// <summary>
        /// The staleness test is repeated inside the lock, so threads that waited behind a fetch
        /// that has just finished return without fetching again.
        /// </summary>
        private void UpdateStaleConfiguration(DateTime currentTime) {
            lock (_confLock) {
                if (IsConfigurationTooStale(currentTime)) {
                    UpdateConfiguration(null);
                }
            }
        }

        /// <summary>
        /// The signature matches WaitCallback so that ThreadPool can queue it; callers on the
        /// request thread pass null.
        /// </summary>
        private void UpdateConfiguration(Object info) {
            lock (_confLock) {
                try {
                    RawClusterConfiguration configuration = GetCluster();
                    if (!configuration.Equals(_currentConfiguration)) {
                        UseConfiguration(configuration.Parse(DefaultPort));
                        // Recorded only after UseConfiguration succeeds, so a description that
                        // fails to parse is fetched and tried again on the next refresh.
                        _currentConfiguration = configuration;
                    }
                    _timeToRefreshConfiguration = DateTime.Now.Add(RefreshConfigurationPeriod);
                } catch (Exception e) {
                    // A failure is retried after 25 s and keeps the current LoadBalancer; the
                    // exception propagates only while no LoadBalancer exists yet.
                    _timeToRefreshConfiguration = DateTime.Now.Add(ShortRefreshConfigurationPeriod);
                    if (IsConfigurationNotInitialized()) {
                        throw e;
                    }
                } finally {
                    // Cleared even when the fetch fails, so the next due request can start another
                    // refresh.
                    Interlocked.Exchange(ref ongoingUpdate, 0);
                }
            }
        }

        private bool IsConfigurationTooStale(DateTime currentTime) {
            return currentTime >= _timeToRefreshConfiguration + RefreshConfigurationTolerance;
        }

        private bool IsConfigurationNotInitialized() {
            return _loadBalancer == null;
        }

        /// <summary>
        /// Builds a client for every listed server, filling in DefaultPort where a port is missing.
        /// It merges the configuration's settings leniently, so unknown or unparsable values from
        /// the server do not fail the refresh.
        /// </summary>
        private void UseConfiguration(ClusterConfiguration configuration) {
            IEnumerable<IHttpClient> clients = configuration.Servers
                .Select(s => CreateClient(s.Host, (s.Port ?? DefaultPort)));
            var parameters = configuration.SettingsParameters;
            var settings = this.ConnectorSettings.UpdateLenient(parameters);
            _loadBalancer = new LoadBalancer(settings, clients);
        }

        internal String GetAsString(String path, Dictionary<String, String> arguments) {
            return GetStreamContents(Get(path, arguments));
        }

        /// <summary>
        /// A null stream reads as the empty string; any other stream is read to the end and
        /// disposed.
        /// </summary>
        protected static String GetStreamContents(Stream stream) {
            if (stream == null) {
                return "";
            }
            using (var reader = new StreamReader(stream)) {
                return reader.ReadToEnd();
            }
        }

        protected abstract int DefaultPort { get; }

        /// <summary>
        /// Tries the clients in order until one returns a non-empty body. Example with three
        /// clients: the first times out, the second answers with an empty body, and the third
        /// throws an IOException, giving a FetchClusterException with the IOException's message.
        /// Empty answers are skipped without being recorded, so all-empty answers or no clients
        /// give "No valid cluster string found."
        /// </summary>
        protected static RawClusterConfiguration GetClusterWithFailover(RequestBuilder requestBuilder,
            IEnumerable<IHttpClient> clients) {
            RawClusterConfiguration result = null;
            Exception lastException = null;
            int attempts = 0;
            int numClients = clients.Count();
            foreach (IHttpClient client in clients) {
                try {
                    // Each request is built with its zero-based attempt number and the total
                    // client count.
                    Request request = requestBuilder.Attempt(attempts++, numClients).Build();
                    Response response = client.Send(request);
                    String content;
                    // The body is decoded as UTF-8, and the response stream is disposed once it
                    // has been read.
                    using (var sr = new StreamReader(response.Stream, Encoding.UTF8)) {
                        content = sr.ReadToEnd();
                    }
                    if (!String.IsNullOrEmpty(content)) {
                        string connectorOverride = response.Headers.Get("eSales-Connector-Settings-Override");
                        result = new RawClusterConfiguration(content, connectorOverride);
                        break;
                    }
                } catch (BadRequestException e) {
                    throw new FetchClusterException("Error when trying to fetch cluster", e);
                } catch (Exception e) {
                    lastException = e;
                }
            }

            if (result != null) {
                return result;
            }
            if (lastException != null) {
                throw new FetchClusterException(String.Format("Error when trying to fetch cluster: {0}", lastException.Message), lastException);
            }
            throw new FetchClusterException("No valid cluster string found.");
        }

        /// <summary>
        /// Shared by subclasses: builds a GET on the path with the given timeout, sending the extra
        /// request header only when asked.
        /// </summary>
        protected static RequestBuilder GetCommonClusterRequestBuilder(String path, RequestTimeout timeout, bool sendExtraHeader) {
            return RequestBuilder.Create(HttpMethod.Get, path, timeout).SendExtraRequestHeader(sendExtraHeader);

        }

    }
}
