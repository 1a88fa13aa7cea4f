using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HttpMethod = Valnovo.ESales.Connector.HttpMethod;
using Stubs;
using Valnovo.ESales.Connector;
using Valnovo.Util.Http;
using Xunit;

namespace Connector.Tests
{
    /// <summary>Connecting to on-premise and cloud clusters.</summary>
    public class ConnectionTests
    {
        [Fact]
        public void OnPremConnectorQueriesTheServersOfTheClusterItFetched()
        {
            using (var cluster = ClusterStandIn.Start())
            {
                var connector = StandIn.Connect(cluster);
                connector.ImportProducts(StandIn.Text(StandIn.Products), "test");
                var content = connector.Session("s1", null, null).Panel("/list").RetrieveContent();
                Assert.Equal(3, content.ResultAsProducts().List.Count);
                Assert.Same(connector, OnPremConnector.Get("localhost:" + cluster.HttpPort));
            }
        }

        [Fact]
        public void ServerListAndFailoverFollowTheClusterString()
        {
            using (var entry = ClusterStandIn.Start())
            using (var node = ClusterStandIn.Start())
            {
                // The cluster string lists a closed port before the node. All clicks go through a
                // connector made for the entry, so the test expects the connector to use the
                // defined cluster rather than the address it was given, and to get past the
                // unreachable server.
                StandIn.Post(entry, "/esales/cluster/define_cluster?cluster=localhost:" + StandIn.ClosedPort() + ";localhost:" + node.HttpPort);
                var connector = StandIn.Connect(entry);
                // One click per session, so "events: 3" below means each session's event reached
                // the node.
                for (int i = 0; i < 3; i++)
                {
                    connector.Session("session" + i, null, null).NotifyClick("T1");
                }
                Assert.Contains("events: 3", StandIn.Get(node, "/esales/cluster/status"));
                Assert.Contains("events: 0", StandIn.Get(entry, "/esales/cluster/status"));
            }
        }

        [Fact]
        public void OneConnectorPerUrlAndAsyncFlag()
        {
            string url = "localhost:" + StandIn.ClosedPort();
            // Nothing listens on a closed port, and GetOrCreate is still expected to return a
            // connector.
            Assert.Null(OnPremConnector.Get(url));
            var connector = OnPremConnector.GetOrCreate(url);
            Assert.Same(connector, OnPremConnector.GetOrCreate(url));
            // Passing false gives another instance, while the call without a flag matched the
            // first, so the registry tells the flag apart and the default is not false.
            Assert.NotSame(connector, OnPremConnector.GetOrCreate(url, false));
            // A URL with an extra server is a different key, so nothing is found.
            Assert.Null(OnPremConnector.Get(url + ";localhost:1"));
        }

        [Fact]
        public void AFailedFirstConfigurationReachesTheCallerAgainWithAsyncRequests()
        {
            // With the async flag true and no server, the first Status call must still throw to
            // the caller.
            var connector = OnPremConnector.GetOrCreate("localhost:" + StandIn.ClosedPort(), true);
            Assert.Throws<FetchClusterException>(() => connector.Status());
            // The next update is due 25 s after a failure and ran on a pool thread, whose exception ended the process.
            System.Threading.Thread.Sleep(26000);
            Assert.Throws<FetchClusterException>(() => connector.Status());
        }

        [Fact]
        public void ClusterUriReadsServersUserPathAndSettings()
        {
            // "p%40ss" must be percent-decoded to "p@ss". Server "b" has no port and gives a null
            // port. The setting security=x is accepted, since parsing must not throw.
            var uri = ClusterUri.Parse("esales://user:p%40ss@a:1;b/path?connection_timeout=7&compression_mode=gzip&maximum_attempts=2&security=x",
                ConnectorSettings.DefaultsForCloud(false));
            Assert.Equal("user", uri.User);
            Assert.Equal("p@ss", uri.Password);
            Assert.Equal(new[] { new ClusterUri.Server("a", 1), new ClusterUri.Server("b", null) }, uri.Servers);
            Assert.Equal("/path", uri.Path);
            Assert.Equal("/path", ClusterUri.Parse("user:secret@a:1/path", ConnectorSettings.DefaultsForCloud(false)).Path);
            Assert.Equal(7, uri.Timeouts.Connection);
            // Connection takes the 7 from the query, while GetShort is not in the URL, so its 3000
            // must come from the cloud defaults passed in.
            Assert.Equal(3000, uri.Timeouts.GetShort);
            Assert.Equal(2, uri.ConnectorSettings.MaximumAttempts);
            Assert.Equal(CompressionMode.Gzip, uri.CompressionMode);

            var userOnly = ClusterUri.Parse("user:secret", ConnectorSettings.DefaultsForCloud(false));
            Assert.Equal("secret", userOnly.Password);
            // User info without any host gives the password and an empty server list rather than
            // an error.
            Assert.Empty(userOnly.Servers);
        }

        [Theory]
        [InlineData("http://a:1")]
        [InlineData("a:1?unknown=1")]
        [InlineData("a:1?query_timeout=soon")]
        [InlineData("a:1?compression_mode=zip")]
        [InlineData("a:1?maximum_attempts=1&maximum_attempts=2")]
        [InlineData("a:1;b:x")]
        public void ClusterUriRefusesBadUrls(string url)
        {
            // Each case must be refused: a scheme other than esales, an unknown setting, a
            // non-numeric timeout, an unknown compression mode, a setting given twice, and a
            // non-numeric port.
            Assert.Throws<UriFormatException>(() => ClusterUri.Parse(url, ConnectorSettings.DefaultsForOnPrem(false)));
        }

        /// <summary>Answers the cluster list with a settings override header, and 500 to everything else.</summary>
        class OverridingClient : IHttpClient
        {
            /// <summary>
            /// Counts only requests other than the cluster list, that is the failed attempts.
            /// </summary>
            public int Calls;

            public Response Send(Request request)
            {
                if (request.Path == "/esales/cluster")
                {
                    // Besides maximum_attempts=2, the header carries an unparseable timeout and an
                    // unknown key, both of which ClusterUri.Parse refuses in a URL.
                    var headers = new System.Net.WebHeaderCollection { { "eSales-Connector-Settings-Override", "maximum_attempts=2&query_timeout=soon&unknown=y" } };
                    // The body names "override:1", this client's own host and port, as the only
                    // server.
                    return new Response(StandIn.Text("override:1"), new HttpWebResponseHeaders(headers));
                }
                Calls++;
                throw new BadServerException("500 Internal Server Error", null);
            }

            public string GetHost() { return "override"; }
            public int GetPort() { return 1; }
        }

        [Fact]
        public void SettingsOverrideHeaderIsAppliedLeniently()
        {
            var client = new OverridingClient();
            // The factory ignores host and port and hands out this one client for every server.
            var connector = OnPremConnector.GetOrCreate("override:1", (host, port) => client);
            Assert.Throws<ClusterUnavailableException>(() => connector.Status());
            // Two attempts show maximum_attempts=2 took effect although the header's other entries
            // were invalid; that tolerance is what "leniently" means here.
            Assert.Equal(2, client.Calls);
        }

        [Fact]
        public void OnPremUrlMayNotCarryUserInfo()
        {
            Assert.Throws<UriFormatException>(() => OnPremConnector.GetOrCreate("user:secret@localhost:" + StandIn.ClosedPort()));
        }

        /// <summary>
        /// The answer's first digit picks the outcome: 5 throws BadServerException, 4 throws
        /// BadRequestException, and anything else is returned as the body. GetHost includes the
        /// answer, so fakes with different answers report different hosts.
        /// </summary>
        class FakeClient : IHttpClient
        {
            public string Answer;
            public int Calls;

            public Response Send(Request request)
            {
                Calls++;
                if (Answer.StartsWith("5")) throw new BadServerException(Answer, null);
                if (Answer.StartsWith("4")) throw new BadRequestException(Answer, null);
                return new Response(StandIn.Text(Answer));
            }

            public string GetHost() { return "host" + Answer; }
            public int GetPort() { return 1; }
        }

        class InOrder : ILoadBalancerPermutator
        {
            /// <summary>
            /// Ignores the seed and keeps the given order, so the first client passed to
            /// LoadBalancer is always tried first.
            /// </summary>
            public IEnumerable<BlockableClient> Permutation(IEnumerable<BlockableClient> source, int seed) { return source; }
        }

        [Fact]
        public void A503BlocksTheServerForLaterRequests()
        {
            var failing = new FakeClient { Answer = "503 Service Unavailable" };
            var working = new FakeClient { Answer = "ok" };
            var balancer = new LoadBalancer(new InOrder(), ConnectorSettings.DefaultsForOnPrem(false), failing, working);
            for (int i = 0; i < 3; i++)
            {
                // The first send meets the 503, then gets "ok" from the next server. Later sends
                // are expected to skip the blocked server entirely.
                Assert.Equal("ok", new StreamReader(balancer.Send(RequestBuilder.Create(HttpMethod.Get, "/x", new RequestTimeout(1, 1)), null)).ReadToEnd());
            }
            // One call in three sends proves the 503 kept the server blocked after the first
            // failure.
            Assert.Equal(1, failing.Calls);
        }

        [Fact]
        public void BadRequestIsNotRetriedAndAllFailuresMakeTheClusterUnavailable()
        {
            var refusing = new FakeClient { Answer = "400 Bad Request" };
            var balancer = new LoadBalancer(new InOrder(), ConnectorSettings.DefaultsForOnPrem(false), refusing, new FakeClient { Answer = "ok" });
            // A 400 is rethrown at once, and the working second server is not tried.
            Assert.Throws<BadRequestException>(() => balancer.Send(RequestBuilder.Create(HttpMethod.Get, "/x", new RequestTimeout(1, 1)), null));
            Assert.Equal(1, refusing.Calls);

            var failing = new FakeClient { Answer = "500 Internal Server Error" };
            var alsoFailing = new FakeClient { Answer = "502 Bad Gateway" };
            var down = new LoadBalancer(new InOrder(), ConnectorSettings.DefaultsForOnPrem(false), failing, alsoFailing);
            var e = Assert.Throws<ClusterUnavailableException>(() => down.Send(RequestBuilder.Create(HttpMethod.Get, "/x", new RequestTimeout(1, 1)), null));
            Assert.IsType<BadServerException>(e.InnerException);
            // Under the on-premise defaults both servers failing is expected to take five attempts
            // in all, three on the first server and two on the second, before the last
            // BadServerException is wrapped.
            Assert.Equal((3, 2), (failing.Calls, alsoFailing.Calls));
        }

        [Fact]
        public void AServerErrorMovesOnToTheNextServerWithoutBlocking()
        {
            var failing = new FakeClient { Answer = "500 Internal Server Error" };
            var balancer = new LoadBalancer(new InOrder(), ConnectorSettings.DefaultsForOnPrem(false), failing, new FakeClient { Answer = "ok" });
            for (int i = 0; i < 2; i++)
            {
                // Each send tries the failing server first and then moves on to the next one.
                Assert.Equal("ok", new StreamReader(balancer.Send(RequestBuilder.Create(HttpMethod.Get, "/x", new RequestTimeout(1, 1)), null)).ReadToEnd());
            }
            // Two calls in two sends: unlike a 503, a 500 leaves the server unblocked for the next
            // request.
            Assert.Equal(2, failing.Calls);
        }

        /// <summary>Answers one request with a chunked body and keeps the connection open until the client closes it.</summary>
        static Task<string> ChunkedServer(TcpListener listener)
        {
            return Task.Run(() =>
            {
                using (var socket = listener.AcceptSocket())
                {
                    var request = new StringBuilder();
                    var buffer = new byte[4096];
                    // Reads until the blank line that ends the headers, which is the whole request
                    // for a GET without a body.
                    while (!request.ToString().EndsWith("\r\n\r\n"))
                    {
                        request.Append(Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer)));
                    }
                    // The body comes in chunks of 6 and 5 bytes, the second with a chunk extension
                    // the client must skip, then the zero-length chunk that ends it.
                    socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n6\r\nhello \r\n5;x=1\r\nworld\r\n0\r\n\r\n"));
                    // Keeping the socket open until the client closes it means the client must end
                    // the body at the last chunk rather than at connection close.
                    while (socket.Receive(buffer) > 0) { }
                    // Returns the raw request text so the test can inspect the headers the client
                    // sent.
                    return request.ToString();
                }
            });
        }

        [Fact]
        public void OnPremClientReadsAChunkedAnswerAndNamesTheHost()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var server = ChunkedServer(listener);
            var response = new Valnovo.ESales.Connector.HttpClient("localhost", port).Send(RequestBuilder.Create(HttpMethod.Get, "/x", new RequestTimeout(1000, 1000)).Build());
            using (var reader = new StreamReader(response.Stream))
            {
                Assert.Equal("hello world", reader.ReadToEnd());
            }
            // Result waits for the server task, which ends only once the client closes the
            // connection, so the test relies on disposing the reader to close it.
            Assert.Contains("Host: localhost:" + port + "\r\n", server.Result);
            listener.Stop();
        }

        [Fact]
        public void AnswerHeadersEndAtTheBlankLineAfterAStrayCarriageReturn()
        {
            var headers = new TerminatedInputStream(StandIn.Text("X: a\r\r\n\r\nbody"), new byte[] { 13, 10, 13, 10 });
            // The expected text ends at the first blank line, so the stray carriage return after
            // "a" must neither end the stream early nor hide the terminator that follows it;
            // "body" stays unread.
            Assert.Equal("X: a\r\r\n\r\n", new StreamReader(headers).ReadToEnd());
        }

        [Fact]
        public void CloudConnectorSendsBasicCredentialsOverHttpsAndGzipsImports()
        {
            using (var cluster = ClusterStandIn.Start())
            {
                var connector = CloudConnector.GetOrCreate("user:secret@localhost:" + cluster.HttpsPort + "?ignore_certificates=true");
                connector.ImportProducts(StandIn.Text(StandIn.Products), "cloud");
                Assert.Equal(StandIn.Products, new StreamReader(connector.ExportProducts()).ReadToEnd());
                // window_last=1 limits the result to one product, expected to be p1.
                var content = connector.Session("s1", "c1", "SE").Panel("/list").RetrieveContent(new Dictionary<string, string> { { "window_last", "1" } });
                Assert.Equal("p1", content.ResultAsProducts().List.Single().Attributes["product_key"]);
                // ServerLog reads requests.log of server 0, which must show the import as a POST.
                Assert.Contains("POST /esales/cluster/import", connector.ServerLog(0, "requests.log"));
            }
        }

        [Fact]
        public void CloudConnectorFetchesTheClusterFromTheGivenPath()
        {
            using (var cluster = ClusterStandIn.Start())
            {
                // The path after the host is where the connector fetches the cluster from, as the
                // request log checked below shows.
                string url = "user:secret@localhost:" + cluster.HttpsPort + "/accounts/user/cluster/https";
                Assert.Contains("servers: localhost:", CloudConnector.GetOrCreate(url + "?ignore_certificates=true").Status());
                // Another connector to the same server does not trust its self-signed certificate.
                Assert.Throws<FetchClusterException>(() => CloudConnector.GetOrCreate(url).Status());
                // Exactly one GET on that path is expected: only the fetch of the connector that
                // ignored certificates shows up in the log.
                Assert.Single(Regex.Matches(StandIn.Get(cluster, "/esales/cluster/log?index=0&name=requests.log"), "GET /accounts/user/cluster/https"));
            }
        }

        [Theory]
        [InlineData("localhost:1")]
        [InlineData("user@localhost:1")]
        public void CloudConnectorNeedsUserAndPassword(string url)
        {
            // A cloud URL is refused without user info, and also with a user but no password.
            Assert.Throws<UriFormatException>(() => CloudConnector.GetOrCreate(url));
        }
    }
}
