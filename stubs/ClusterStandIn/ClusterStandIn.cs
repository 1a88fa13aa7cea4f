// A plain stand-in for the search and recommendation cluster server: not a rebuild of it.
// It keeps what it is sent in memory and answers from that, so that the library, its tests and
// its example have a cluster to talk to; it ranks, searches and evaluates filters not at all.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Valnovo.Util.String;

namespace Stubs
{
    /// <summary>One recorded panel answer or notification.</summary>
    public sealed class Event
    {
        public string Kind;
        public string Path;
        public string SessionKey;
        public DateTime Time;
        public string SearchPhrase;
        public Dictionary<string, string> Tickets = new Dictionary<string, string>();
        public Dictionary<string, string> Args = new Dictionary<string, string>();
        public string Customer;
        public string Market;
    }

    public sealed partial class ClusterStandIn : IDisposable
    {
        static readonly string[] DocumentTypes = { "products", "panels", "configuration", "synonyms", "ads" };

        readonly WebApplication _app;
        readonly object _lock = new object();
        readonly Dictionary<string, string> _documents = new Dictionary<string, string>();
        readonly List<Event> _events = new List<Event>();
        readonly Dictionary<string, string> _jobs = new Dictionary<string, string>();
        readonly SortedSet<string> _markets = new SortedSet<string>();
        readonly List<string> _requests = new List<string>();
        List<XElement> _products = new List<XElement>();
        string _cluster;
        int _tickets;

        public int HttpPort { get; private set; }
        public int HttpsPort { get; private set; }

        public static void Main(string[] args)
        {
            using (var standIn = Start(args.Length > 0 ? int.Parse(args[0]) : 35810, args.Length > 1 ? int.Parse(args[1]) : 35000))
            {
                Console.WriteLine("Cluster stand-in answers HTTP on 127.0.0.1:" + standIn.HttpPort);
                Console.WriteLine("Cluster stand-in answers HTTPS on 127.0.0.1:" + standIn.HttpsPort);
                standIn._app.WaitForShutdown();
            }
        }

        /// <summary>Starts on the given ports (0 picks a free one) and returns once it answers.</summary>
        public static ClusterStandIn Start(int httpPort = 0, int httpsPort = 0)
        {
            return new ClusterStandIn(httpPort, httpsPort);
        }

        ClusterStandIn(int httpPort, int httpsPort)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            var certificate = SelfSignedCertificate();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, httpPort);
                k.Listen(IPAddress.Loopback, httpsPort, o => o.UseHttps(certificate));
            });
            builder.Services.AddRequestDecompression();
            _app = builder.Build();
            _app.UseRequestDecompression();
            _app.Run(Serve);
            _app.StartAsync().Wait();
            foreach (var address in _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses)
            {
                var uri = new Uri(address);
                if (uri.Scheme == "https") HttpsPort = uri.Port; else HttpPort = uri.Port;
            }
            // Warms up, so that the library's first request, read with a 50 ms timeout, is answered in time.
            using (var warmUp = new System.Net.Http.HttpClient())
            {
                warmUp.GetStringAsync("http://127.0.0.1:" + HttpPort + "/healthcheck").Wait();
                warmUp.GetStringAsync("http://127.0.0.1:" + HttpPort + "/esales/cluster").Wait();
            }
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
            ((IDisposable)_app).Dispose();
        }

        static X509Certificate2 SelfSignedCertificate()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        /// <summary>Every answer is written whole with its Content-Length: the library reads no chunked answers.</summary>
        async Task Serve(HttpContext context)
        {
            var request = context.Request;
            string body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
            int status = 200;
            string answer;
            if (request.IsHttps && !request.Headers.Authorization.ToString().StartsWith("Basic "))
            {
                status = 401;
                answer = "";
            }
            else
            {
                lock (_lock)
                {
                    _requests.Add(request.Method + " " + request.Path + request.QueryString);
                    string market = request.Headers["eSales-market"];
                    if (!string.IsNullOrEmpty(market)) _markets.Add(market);
                    answer = Answer(request, body);
                    if (answer == null)
                    {
                        status = 404;
                        answer = "No such resource: " + request.Path;
                    }
                }
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = answer.StartsWith("<") ? "text/xml; charset=utf-8" : "text/plain; charset=utf-8";
            context.Response.ContentLength = bytes.Length;
            await context.Response.Body.WriteAsync(bytes);
        }

        string Answer(HttpRequest request, string body)
        {
            string path = request.Path.Value;
            var query = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
            string type;
            query.TryGetValue("type", out type);
            if (path.StartsWith("/accounts/") && path.EndsWith("/cluster/https")) return "localhost:" + HttpsPort;
            if (path.StartsWith("/esales/panels/")) return PanelAnswer(request, path.Substring("/esales/panels".Length), query);
            if (path.StartsWith("/esales/test/panels/")) return PanelAnswer(request, path.Substring("/esales/test/panels".Length), query);
            if (path.StartsWith("/esales/dynamic_page/")) return DynamicPageAnswer(request, body, query);
            if (path.StartsWith("/esales/notifications/")) return Record(request, path.Substring("/esales/notifications/".Length), query);
            if (path.StartsWith("/esales/reports/")) return Report(path.Substring("/esales/reports/".Length), query);
            if (path.StartsWith("/esales/") && DocumentTypes.Contains(path.Substring(8))) return Document(path.Substring(8));
            switch (path)
            {
                case "/esales/cluster": return _cluster ?? "localhost:" + HttpPort;
                case "/healthcheck": return "";
                case "/esales/cluster/import": return Import(type, body);
                case "/esales/products/selection": return Selection(query);
                case "/esales/cluster/notifications": return Notifications(type);
                case "/esales/cluster/status":
                    return "servers: " + (_cluster ?? "localhost:" + HttpPort) + "\nimported: " + string.Join(", ", _documents.Keys) + "\nevents: " + _events.Count + "\n";
                case "/esales/log_names": return "<log_names><log_name>requests.log</log_name></log_names>";
                case "/esales/cluster/log": return query.GetValueOrDefault("name") == "requests.log" ? string.Join("\n", _requests) + "\n" : null;
                case "/esales/markets": return Xml(new XElement("markets", _markets.Select(m => new XElement("market", m))));
                case "/esales/attributes": return Attributes();
                case "/esales/attribute_types":
                    var types = _documents.ContainsKey("configuration") ? XDocument.Parse(_documents["configuration"]).Descendants().Select(e => (string)e.Attribute("type")).Where(t => t != null).Distinct() : Enumerable.Empty<string>();
                    return Xml(new XElement("types", types.Select(t => new XElement("type", t))));
                case "/esales/cluster/synchronize":
                case "/esales/cluster/defrag":
                    return "success\n";
                case "/esales/cluster/define_cluster":
                    _cluster = query.GetValueOrDefault("cluster");
                    return "success\n";
                case "/querystats/display":
                    return "<html><body><table>" + string.Concat(_events.Where(e => e.Kind == "panel").GroupBy(e => e.Path)
                        .Select(g => "<tr><td>" + WebUtility.HtmlEncode(g.Key) + "</td><td>" + g.Count() + "</td></tr>")) + "</table></body></html>";
                case "/event-data-job/v1/create-remove-customer-job":
                    _events.RemoveAll(e => e.Kind != "panel" && e.Customer == query.GetValueOrDefault("customer_key"));
                    return NewJob("");
                case "/event-data-job/v1/create-export-customer-job":
                    return NewJob(string.Concat(_events.Where(e => e.Kind != "panel" && e.Customer == query.GetValueOrDefault("customer_key"))
                        .Select(e => e.Kind + " " + new DictionaryCodec().EncodeDictionary(e.Args) + "\n")));
                case "/event-data-job/v1/job-status":
                    string jid = query.GetValueOrDefault("jid");
                    return "{\"jid\":\"" + jid + "\",\"status\":\"" + (_jobs.ContainsKey(jid ?? "") ? "done" : "not_found") + "\"}";
                case "/event-data-job/v1/export-customer-job-result":
                    return _jobs.GetValueOrDefault(query.GetValueOrDefault("jid") ?? "");
            }
            return null;
        }

        static string Xml(XElement element)
        {
            return element.ToString(SaveOptions.DisableFormatting);
        }

        string Import(string type, string body)
        {
            try
            {
                var document = XDocument.Parse(body);
                _documents[type] = body;
                if (type == "products") _products = document.Root.Elements("product").ToList();
                return "working\nsuccess\n";
            }
            catch (System.Xml.XmlException e)
            {
                return "fail\ninvalid_xml\n" + e.Message + "\n";
            }
        }

        string Document(string type)
        {
            return _documents.GetValueOrDefault(type) ?? "<" + type + "/>";
        }

        string Selection(Dictionary<string, string> query)
        {
            string listed = query.GetValueOrDefault("presentation_attributes");
            var names = string.IsNullOrEmpty(listed) ? null : listed.Split(',');
            return Xml(new XElement("products", _products.Select(p => new XElement("product", p.Elements().Where(a => names == null || names.Contains(a.Name.LocalName))))));
        }

        string NewTicket()
        {
            return "T" + ++_tickets;
        }

        /// <summary>The stored products windowed by window_first and window_last (1-based, inclusive), each with a new ticket.</summary>
        XElement ProductsResult(Event panel, IDictionary<string, string> args)
        {
            int first = args.ContainsKey("window_first") ? int.Parse(args["window_first"]) : 1;
            int last = args.ContainsKey("window_last") ? int.Parse(args["window_last"]) : _products.Count;
            var products = new XElement("products");
            foreach (var product in _products.Skip(first - 1).Take(last - first + 1))
            {
                string ticket = NewTicket();
                panel.Tickets[ticket] = (string)product.Element("product_key");
                products.Add(new XElement("product", new XAttribute("ticket", ticket), product.Elements()));
            }
            return new XElement("result", new XAttribute("format", "products"), products);
        }

        Event NewEvent(HttpRequest request, string kind, Dictionary<string, string> query)
        {
            var e = new Event
            {
                Kind = kind,
                SessionKey = query.GetValueOrDefault("session_key"),
                Time = DateTime.UtcNow,
                Args = query,
                Customer = request.Headers["eSales-customer_key"].FirstOrDefault(),
                Market = request.Headers["eSales-market"].FirstOrDefault()
            };
            _events.Add(e);
            return e;
        }

        string PanelAnswer(HttpRequest request, string path, Dictionary<string, string> query)
        {
            var panel = NewEvent(request, "panel", query);
            panel.Path = path;
            panel.SearchPhrase = query.GetValueOrDefault("search_phrase");
            return Xml(Response(new XElement("panel", new XAttribute("ticket", NewTicket()), ProductsResult(panel, query))));
        }

        static XElement Response(XElement panel)
        {
            return new XElement("response", new XElement("content", panel));
        }

        static XElement Attributes(IDictionary<string, string> attributes)
        {
            return attributes.Count == 0 ? null : new XElement("attributes", attributes.Select(a => new XElement(a.Key, a.Value)));
        }

        /// <summary>Reads the body as SubpanelEncoder writes it: the page name, the number of subpanels, each subpanel, then the page attributes.</summary>
        string DynamicPageAnswer(HttpRequest request, string body, Dictionary<string, string> query)
        {
            var dictionaryCodec = new DictionaryCodec();
            var parts = new ListCodec('\n').DecodeList(body);
            int count = int.Parse(parts[1]);
            var page = new XElement("panel", new XAttribute("ticket", NewTicket()));
            page.Add(Attributes(parts.Count > count + 2 ? dictionaryCodec.DecodeDictionary(parts[count + 2]) : new Dictionary<string, string>()));
            foreach (var encoded in parts.Skip(2).Take(count))
            {
                var subpanel = new ListCodec(';').DecodeList(encoded);
                var panel = NewEvent(request, "panel", query);
                panel.Path = subpanel[1];
                var arguments = dictionaryCodec.DecodeDictionary(subpanel[2]);
                var attributes = subpanel.Count > 3 ? dictionaryCodec.DecodeDictionary(subpanel[3]) : new Dictionary<string, string>();
                page.Add(new XElement("panel", new XAttribute("role", subpanel[0]), new XAttribute("ticket", NewTicket()), Attributes(attributes), ProductsResult(panel, arguments)));
            }
            return Xml(Response(page));
        }

        string Record(HttpRequest request, string kind, Dictionary<string, string> query)
        {
            NewEvent(request, kind, query);
            return "";
        }

        string Notifications(string type)
        {
            var notifications = _events.Where(e => e.Kind != "panel" && (string.IsNullOrEmpty(type) || e.Kind == type)).Reverse();
            return Xml(new XElement("notifications", notifications.Select(e => new XElement("notification",
                new XAttribute("type", e.Kind), new XAttribute("time", e.Time.ToString("s")),
                e.Customer == null ? null : new XAttribute("customer_key", e.Customer), e.Market == null ? null : new XAttribute("market", e.Market),
                e.Args.Select(a => new XElement(a.Key, a.Value))))));
        }

        string Attributes()
        {
            var ads = _documents.ContainsKey("ads") ? XDocument.Parse(_documents["ads"]).Root.Elements().ToList() : new List<XElement>();
            return Xml(new XElement("response", new XElement("function", new XElement("attributes",
                new XElement("product_attributes", AttributeNames(_products)),
                new XElement("ad_attributes", AttributeNames(ads))))));
        }

        static IEnumerable<XElement> AttributeNames(IEnumerable<XElement> items)
        {
            return items.SelectMany(i => i.Elements()).Select(a => a.Name.LocalName).Distinct().Select(n => new XElement("attribute", n));
        }

        string NewJob(string result)
        {
            string jid = "job" + (_jobs.Count + 1);
            _jobs[jid] = result;
            return "{\"jid\":\"" + jid + "\",\"status\":\"created\"}";
        }
    }
}
