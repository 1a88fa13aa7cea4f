/*
 * Helpers shared by the tests. They connect the library to an in-process ClusterStandIn through
 * its HTTP port and send raw GET and POST requests to it. They also supply an IHttpClient that
 * answers from fixed strings, a port number nothing listens on, and UTF-8 streams for XML text
 * such as the three-product catalogue the session tests import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Stubs;
using Valnovo.ESales.Connector;

namespace Connector.Tests
{
    /// <summary>Connects the library to a stand-in started in-process.</summary>
    static class StandIn
    {
        public static OnPremConnector Connect(ClusterStandIn cluster)
        {
            return OnPremConnector.GetOrCreate("localhost:" + cluster.HttpPort);
        }

        public static string Post(ClusterStandIn cluster, string pathAndQuery)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                // Blocks on Result, and the request is posted with no body.
                return client.PostAsync("http://127.0.0.1:" + cluster.HttpPort + pathAndQuery, null).Result.Content.ReadAsStringAsync().Result;
            }
        }

        public static string Get(ClusterStandIn cluster, string pathAndQuery)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                // Blocks on Result and returns the response body as a string.
                return client.GetStringAsync("http://127.0.0.1:" + cluster.HttpPort + pathAndQuery).Result;
            }
        }

        /// <summary>A cluster of one server that gives its own address as the cluster and one answer to every other request.</summary>
        public class AnsweringClient : IHttpClient
        {
            readonly string _cluster;
            readonly string _answer;

            public AnsweringClient(string cluster, string answer)
            {
                _cluster = cluster;
                _answer = answer;
            }

            public Response Send(Request request)
            {
                // Only the cluster path /esales/cluster gets the cluster address; every other path
                // gets the same answer.
                return new Response(Text(request.Path == "/esales/cluster" ? _cluster : _answer));
            }

            public string GetHost() { return _cluster; }
            public int GetPort() { return 1; }
        }

        /// <summary>A port nothing listens on.</summary>
        public static int ClosedPort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener releases it, so
            // nothing listens there afterwards, although another process may still take it.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static MemoryStream Text(string text)
        {
            // Encoding.GetBytes writes no byte-order mark, so the stream starts directly with the
            // text.
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        public const string Products = "<products><product><product_key>p1</product_key><title>Shoe</title></product>"
            + "<product><product_key>p2</product_key><title>Shirt</title></product>"
            + "<product><product_key>p3</product_key><title>Hat</title></product></products>";
    }
}
