/*
 * Exercises the connector's data operations against a cluster started for each test: imports read
 * back by exports, gzip handling, failing imports, product streaming, customer data jobs, cluster
 * information and administration. xUnit builds a new instance for every test, so each test gets
 * its own cluster, connector and temporary folder, and nothing carries over between tests. The
 * field initializers start the cluster and create the folder, the constructor connects to that
 * cluster, and Dispose stops the cluster and removes the folder. File writes fixture text into the
 * folder, and Read drains and closes a returned stream so that exports compare as strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Stubs;
using Valnovo.ESales.Connector;
using Xunit;

namespace Connector.Tests
{
    /// <summary>Imports, exports, customer data jobs, cluster information and administration.</summary>
    public class DataTests : IDisposable
    {
        /// <summary>
        /// Started in a field initializer, so the cluster already runs when the constructor
        /// connects _connector to it.
        /// </summary>
        readonly ClusterStandIn _cluster = ClusterStandIn.Start();
        readonly OnPremConnector _connector;
        /// <summary>
        /// A fresh directory for each test instance; every file a test imports or exports lives
        /// here, so the recursive delete in Dispose clears them all.
        /// </summary>
        readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public DataTests()
        {
            _connector = StandIn.Connect(_cluster);
        }

        public void Dispose()
        {
            _cluster.Dispose();
            Directory.Delete(_folder, true);
        }

        string File(string name, string content)
        {
            // Writes into _folder and returns the full path, because the file-path overloads of
            // the import methods take a path rather than a stream.
            string path = System.IO.Path.Combine(_folder, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        static string Read(Stream stream)
        {
            // Read takes ownership of the stream and disposes it after reading to the end, so an
            // export call can be passed straight in.
            using (stream)
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void ImportedDocumentsAreExportedAgain()
        {
            // Imports alternate between the file-path overload (File) and the stream overload
            // (StandIn.Text), so both are covered.
            _connector.ImportProducts(File("products.xml", StandIn.Products), "products");
            _connector.ImportPanels(StandIn.Text("<panels><panel path=\"/a\"/></panels>"), "panels");
            _connector.ImportConfiguration(File("configuration.xml", "<configuration/>"), "configuration");
            _connector.ImportSynonyms(StandIn.Text("<synonyms><s>a</s></synonyms>"), "synonyms");
            _connector.ImportAds(File("ads.xml", "<ads><ad><ad_key>a1</ad_key></ad></ads>"), "ads");

            // Each stream export must return exactly the text that was imported.
            Assert.Equal(StandIn.Products, Read(_connector.ExportProducts()));
            Assert.Equal("<panels><panel path=\"/a\"/></panels>", Read(_connector.ExportPanels()));
            Assert.Equal("<configuration/>", Read(_connector.ExportConfiguration()));
            Assert.Equal("<synonyms><s>a</s></synonyms>", Read(_connector.ExportSynonyms()));
            string adsFile = System.IO.Path.Combine(_folder, "exported-ads.xml");
            // The file-path export returns the length written: the ads text is 5+4+8+2+9+5+6 = 39
            // ASCII characters, and "<configuration/>" is 16.
            Assert.Equal(39, _connector.ExportAds(adsFile));
            Assert.Equal("<ads><ad><ad_key>a1</ad_key></ad></ads>", System.IO.File.ReadAllText(adsFile));
            Assert.Equal(StandIn.Products.Length, _connector.ExportProducts(System.IO.Path.Combine(_folder, "p.xml")));
            Assert.Equal(16, _connector.ExportConfiguration(System.IO.Path.Combine(_folder, "c.xml")));
            // For panels and synonyms only a nonzero length is required.
            Assert.True(_connector.ExportPanels(System.IO.Path.Combine(_folder, "pa.xml")) > 0);
            Assert.True(_connector.ExportSynonyms(System.IO.Path.Combine(_folder, "s.xml")) > 0);
        }

        [Fact]
        public void GzipFilesAreSentPreCompressedAndGzipModeCompressesOnTheFly()
        {
            // The products text is gzip-compressed into a .gz file here; the export afterwards
            // must give back the uncompressed text.
            string gz = System.IO.Path.Combine(_folder, "products.xml.gz");
            using (var file = new GZipStream(System.IO.File.Create(gz), CompressionLevel.Optimal))
            {
                file.Write(Encoding.UTF8.GetBytes(StandIn.Products));
            }
            _connector.ImportProducts(gz, "compressed");
            Assert.Equal(StandIn.Products, Read(_connector.ExportProducts()));

            // A second connector on the same port with compression_mode=gzip sends the ad import
            // compressed; reading it back through _connector shows that both connectors reach the
            // same cluster data.
            var gzipConnector = OnPremConnector.GetOrCreate("localhost:" + _cluster.HttpPort + "?compression_mode=gzip");
            gzipConnector.ImportAds(StandIn.Text("<ads/>"), "ads");
            Assert.Equal("<ads/>", Read(_connector.ExportAds()));
        }

        [Fact]
        public void FailedAndBusyImportsRaise()
        {
            // An unclosed products element fails the import with an IOException whose message
            // begins with the line invalid_xml.
            var e = Assert.Throws<IOException>(() => _connector.ImportProducts(StandIn.Text("<products>"), "broken"));
            Assert.StartsWith("invalid_xml\n", e.Message);
            // A null stream is refused before anything is sent.
            Assert.Throws<ArgumentException>(() => _connector.ImportProducts((Stream)null, "none"));
            // ReadLongQueryResponse reads status lines: working then fail then busy raises
            // BusyClusterException, a bare fail gives "Task failed in server.", and an unknown
            // status line raises IOException.
            Assert.Throws<BusyClusterException>(() => Valnovo.ESales.Connector.Connector.ReadLongQueryResponse(StandIn.Text("working\nfail\nbusy\nimport running")));
            Assert.Equal("Task failed in server.", Assert.Throws<IOException>(() => Valnovo.ESales.Connector.Connector.ReadLongQueryResponse(StandIn.Text("fail\n"))).Message);
            Assert.Throws<IOException>(() => Valnovo.ESales.Connector.Connector.ReadLongQueryResponse(StandIn.Text("what\n")));
        }

        [Fact]
        public void ProductStreamEndsAfterTheLastProduct()
        {
            _connector.ImportProducts(StandIn.Text(StandIn.Products), "products");
            // Only the requested title attribute is present on each product, and the enumerator
            // must keep returning false after the last product instead of raising.
            using (var products = _connector.ExportProducts("product_key:'p1'", "title").GetEnumerator())
            {
                var titles = new List<string>();
                while (products.MoveNext())
                {
                    Assert.Equal(new[] { "title" }, products.Current.Attributes.Keys);
                    titles.Add(products.Current.Attributes["title"]);
                }
                Assert.Equal(new[] { "Shoe", "Shirt", "Hat" }, titles);
                Assert.False(products.MoveNext());
            }
            // With no filter and no attribute list, all three products come back, each with
            // exactly two attributes.
            Assert.Equal(3, _connector.ExportProducts(null, null).Count(p => p.Attributes.Count == 2));

            // This answer has an XML declaration, newlines and indentation between products; the
            // parser must skip that whitespace and yield only p1 and p2.
            string indented = "<?xml version=\"1.0\"?>\n<products>\n  <product><product_key>p1</product_key></product>\n  <product><product_key>p2</product_key></product>\n</products>";
            // The factory overload of GetOrCreate makes a connector whose client answers every
            // request with this fixed text.
            var connector = OnPremConnector.GetOrCreate("indented:1", (host, port) => new StandIn.AnsweringClient("indented:1", indented));
            Assert.Equal(new[] { "p1", "p2" }, connector.ExportProducts(null, null).Select(p => p.Attributes["product_key"]));
        }

        [Fact]
        public void CustomerDataJobsExportAndRemoveACustomersEvents()
        {
            // Customers c1 and c2 each send one click, so the jobs below can be checked to touch
            // only c1's events.
            _connector.Session("s1", "c1", "SE").NotifyClick("ticket-a");
            _connector.Session("s2", "c2", "SE").NotifyClick("ticket-b");

            // A new job reports CREATED, and the very next status check already reports DONE.
            var export = _connector.CreateExportCustomerDataJob("c1");
            Assert.Equal(EventDataJobResult.Status.CREATED, export.GetStatus());
            Assert.Equal(EventDataJobResult.Status.DONE, _connector.CheckCustomerDataJobStatus(export.GetJobID()).GetStatus());
            Assert.Contains("ticket=ticket-a", Read(_connector.DownloadExportCustomerDataJobResult(export.GetJobID())));
            string file = System.IO.Path.Combine(_folder, "export.txt");
            // The file overload returns a positive length, and the file holds none of c2's events.
            Assert.True(_connector.DownloadExportCustomerDataJobResult(export.GetJobID(), file) > 0);
            Assert.DoesNotContain("ticket-b", System.IO.File.ReadAllText(file));

            var remove = _connector.CreateRemoveCustomerDataJob("c1");
            // GetStatusString gives the status as lowercase text.
            Assert.Equal("created", remove.GetStatusString());
            Assert.DoesNotContain("ticket-a", _connector.LatestNotifications());
            Assert.Contains("ticket-b", _connector.LatestNotifications());
            // An unknown job id yields NOT_FOUND rather than an exception.
            Assert.Equal(EventDataJobResult.Status.NOT_FOUND, _connector.CheckCustomerDataJobStatus("unknown").GetStatus());
        }

        [Fact]
        public void JobStatusTextsMapAndMalformedJsonRaisesIOException()
        {
            // Known status texts map to enum members, any other text such as paused maps to
            // UNKOWN, and the JSON escape \/ in the job id decodes to /.
            Assert.Equal(EventDataJobResult.Status.RUNNING, EventDataJobResult.Parse("{\"jid\":\"j\",\"status\":\"running\"}").GetStatus());
            Assert.Equal(EventDataJobResult.Status.UNKOWN, EventDataJobResult.Parse("{\"jid\":\"j\",\"status\":\"paused\"}").GetStatus());
            Assert.Equal("a/b", EventDataJobResult.Parse("{\"jid\":\"a\\/b\",\"status\":\"done\"}").GetJobID());

            // This answer has no status field, so all three job calls must raise IOException.
            var connector = OnPremConnector.GetOrCreate("malformed-json:1", (host, port) => new StandIn.AnsweringClient("malformed-json:1", "{\"jid\":\"j\"}"));
            Assert.Throws<IOException>(() => connector.CheckCustomerDataJobStatus("j"));
            Assert.Throws<IOException>(() => connector.CreateRemoveCustomerDataJob("c"));
            Assert.Throws<IOException>(() => connector.CreateExportCustomerDataJob("c"));
        }

        [Fact]
        public void ClusterInformationComesFromTheCluster()
        {
            // Two sessions without a customer key, in markets SE and NO, give two events;
            // AvailableMarkets later lists both markets in sorted order.
            _connector.Session("s1", null, "SE").NotifyClick("ticket-a");
            _connector.Session("s2", null, "NO").NotifyAddingToCart("ticket-b");
            Assert.Contains("events: 2", _connector.Status());
            Assert.Contains("ticket-b", _connector.LatestNotifications());
            // Filtering the latest notifications by click leaves out the adding-to-cart event.
            Assert.DoesNotContain("ticket-b", _connector.LatestNotifications("click"));
            Assert.Equal(new[] { "requests.log" }, _connector.ServerLogNames());
            // ServerLog(0, name) reads the named log of the first server, where the click request
            // was recorded.
            Assert.Contains("POST /esales/notifications/click", _connector.ServerLog(0, "requests.log"));
            Assert.Equal(new[] { "NO", "SE" }, _connector.AvailableMarkets());
            Assert.False(string.IsNullOrEmpty(Valnovo.ESales.Connector.Connector.GetVersion()));
        }

        [Fact]
        public void OnPremAdministration()
        {
            // Synchronize and Defragment must only complete without raising.
            _connector.Synchronize(true);
            _connector.Defragment();
            _connector.ImportProducts(StandIn.Text(StandIn.Products), "products");
            _connector.ImportAds(StandIn.Text("<ads><ad><ad_key>a1</ad_key><campaign>x</campaign></ad></ads>"), "ads");
            // Both the attribute element and the a element carry a type attribute, and
            // AvailableAttributeTypes lists text and then key.
            _connector.ImportConfiguration(StandIn.Text("<configuration><attribute name=\"title\" type=\"text\"/><a type=\"key\"/></configuration>"), "c");
            Assert.Equal(new[] { "text", "key" }, _connector.AvailableAttributeTypes());
            Assert.Equal(new[] { "product_key", "title" }, _connector.AvailableProductAttributes());
            Assert.Equal(new[] { "ad_key", "campaign" }, _connector.AvailableAdAttributes());

            // window_last=1 limits the test panel to the first product, so p1 appears and p2 does
            // not.
            string panel = _connector.TestPanel("<panels/>", "/list", "main", new Dictionary<string, string> { { "window_last", "1" } });
            Assert.Contains("<product_key>p1</product_key>", panel);
            Assert.DoesNotContain("p2", panel);
            // QueryStatistics(0) reports the tested path with a count of 1.
            Assert.Contains("/list</td><td>1<", _connector.QueryStatistics(0));
            // The log shows the test query as a GET with session_key=TEST, the arguments, the
            // role, and the panels XML URL-encoded.
            Assert.Contains("GET /esales/test/panels/list?session_key=TEST&window_last=1&role=main&panels=%3Cpanels%2F%3E", _connector.ServerLog(0, "requests.log"));
            // This cluster has a single server, so index 1 raises IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => _connector.QueryStatistics(1));

            // Two servers separated by a semicolon, both on the same port; Status lists both, and
            // QueryStatistics(1) now succeeds.
            var defined = OnPremConnector.DefineCluster("localhost:" + _cluster.HttpPort + ";127.0.0.1:" + _cluster.HttpPort);
            Assert.Contains("servers: localhost:" + _cluster.HttpPort + ";127.0.0.1:", defined.Status());
            Assert.NotNull(defined.QueryStatistics(1));
        }

        [Theory]
        [InlineData("localhost")]
        [InlineData("localhost:port")]
        [InlineData("localhost:65536")]
        [InlineData("localhost:0")]
        public void DefineClusterRefusesAnInvalidClusterString(string cluster)
        {
            // A missing port, a non-numeric port, a port above 65535 and port 0 are all refused.
            Assert.Throws<ArgumentException>(() => OnPremConnector.DefineCluster(cluster));
        }

        [Fact]
        public void DefineClusterAcceptsTheHighestPort()
        {
            // Record.Exception returns whatever is raised, or null; the test only requires that
            // this is not an ArgumentException, so 65535 is accepted as a port.
            Assert.IsNotType<ArgumentException>(Record.Exception(() => OnPremConnector.DefineCluster("localhost:65535")));
        }
    }
}
