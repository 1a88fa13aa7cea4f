/*
 * Drives the connector against an in-process cluster that is started fresh for each test. The
 * connector is bound to the cluster's HTTP port and has three products imported. The tests then
 * exercise panels, dynamic pages and session notifications through Session. They check
 * notifications by asking the connector for its latest notifications and parsing the XML it
 * returns, so the assertions see what the cluster received. xUnit builds one instance per test and
 * calls Dispose afterwards, which stops that test's cluster.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Stubs;
using Valnovo.ESales.Connector;
using IllegalArgumentException = Valnovo.ESales.Connector.IllegalArgumentException;
using Xunit;

namespace Connector.Tests
{
    /// <summary>Panels, dynamic pages and notifications through a session.</summary>
    public class SessionTests : IDisposable
    {
        /// <summary>
        /// Started in the field initializer so it already runs when the constructor connects to its
        /// port.
        /// </summary>
        readonly ClusterStandIn _cluster = ClusterStandIn.Start();
        readonly OnPremConnector _connector;

        public SessionTests()
        {
            _connector = StandIn.Connect(_cluster);
            // Must run before any panel query, because the tests expect the products p1, p2 and p3
            // (Shoe, Shirt, Hat) from StandIn.Products in their results.
            _connector.ImportProducts(StandIn.Text(StandIn.Products), "test");
        }

        public void Dispose()
        {
            // EndIsSentOnceAndIsFalseWhenTheClusterIsDown disposes the cluster itself, so for that
            // test this is a second Dispose call.
            _cluster.Dispose();
        }

        List<XElement> Notifications(string type = null)
        {
            // A null type asks for every kind; any other value is passed on as a filter. The tests
            // treat the list as newest first: they reverse it to get sending order, and index 0 of
            // the payment list is the last payment sent.
            return XDocument.Parse(_connector.LatestNotifications(type)).Root.Elements().ToList();
        }

        [Fact]
        public void PanelQueryReturnsTheWindowedProductsWithTickets()
        {
            var panel = _connector.Session("s1", "c1", "SE").Panel("/search/list");
            // window_first 2 and window_last 3 select an inclusive, one-based window over p1, p2,
            // p3, so the expected result is p2 and p3.
            var content = panel.RetrieveContent(new Dictionary<string, string> { { "window_first", "2" }, { "window_last", "3" } });
            Assert.Equal("/search/list", content.Path.ToString());
            // Ancestors run from nearest to root and leave out the path itself: /search/list gives
            // /search, then /.
            Assert.Equal(new[] { "/search", "/" }, content.Path.Ancestors().Select(p => p.ToString()));
            Assert.Equal(new[] { "/" }, content.Path.Parent().Ancestors().Select(p => p.ToString()));
            Assert.NotNull(content.Ticket);
            var products = content.ResultAsProducts().List;
            Assert.Equal(new[] { "p2", "p3" }, products.Select(p => p.Attributes["product_key"]));
            Assert.Equal("Hat", products[1].Attributes["title"]);
            // Besides the panel's own ticket, every product in the result must carry a non-empty
            // ticket of its own.
            Assert.All(products, p => Assert.False(string.IsNullOrEmpty(p.Ticket)));
            // A product result must refuse to be read as a count.
            Assert.Throws<ResultTypeException>(() => content.ResultAsCount());

            // The raw XML comes back as a stream, and only its opening is checked.
            string xml = new StreamReader(panel.RetrieveContentAsXml()).ReadToEnd();
            Assert.StartsWith("<response><content><panel", xml);
        }

        [Fact]
        public void SessionKeyIsReserved()
        {
            // Customer key and market may be null. The session key is required, and an empty one
            // is refused with ArgumentException.
            var session = _connector.Session("s1", null, null);
            // session_key is filled in by the session, so passing it as an argument must throw for
            // plain panels and dynamic pages alike.
            var arguments = new Dictionary<string, string> { { "session_key", "other" } };
            Assert.Throws<IllegalArgumentException>(() => session.Panel("/list").RetrieveContent(arguments));
            Assert.Throws<IllegalArgumentException>(() => session.DynamicPage("page").AddSubpanel(Subpanel.Create("a", "/list")).RetrieveContent(arguments));
            Assert.Throws<ArgumentException>(() => _connector.Session("", null, null));
        }

        [Fact]
        public void DynamicPageSendsItsSubpanelsAndAttributes()
        {
            // The name "Start Page!" becomes the segment start-page in the expected path: it is
            // lower-cased, the space becomes a hyphen and the exclamation mark is dropped.
            var content = _connector.Session("s1", null, null).DynamicPage("Start Page!")
                .AddSubpanel(Subpanel.Create("top", "/top-sellers").AddArgument("window_last", "1").AddAttribute("heading", "Top; sellers"))
                .AddSubpanel(Subpanel.Create("news", "/news"))
                .AddAttribute("title", "Welcome, all")
                .RetrieveContent();
            Assert.Equal("/dynamic-pages/start-page", content.Path.ToString());
            Assert.Equal("Welcome, all", content.Attributes["title"]);
            Assert.True(content.HasSubpanel("top"));
            var top = content.Subpanel("top");
            // A subpanel's path is the page path followed by the subpanel name.
            Assert.Equal("/dynamic-pages/start-page/top", top.Path.ToString());
            // Attribute values that contain a semicolon and a comma must come back unchanged.
            Assert.Equal("Top; sellers", top.Attributes["heading"]);
            // window_last 1 limits the top subpanel to the first product, while news, which has no
            // arguments, returns all three.
            Assert.Equal("p1", top.ResultAsProducts().List.Single().Attributes["product_key"]);
            Assert.Equal(3, content.Subpanel("news").ResultAsProducts().List.Count);
        }

        [Fact]
        public void DynamicPageChecksItsSubpanels()
        {
            var page = _connector.Session("s1", null, null).DynamicPage("page");
            // A page with no subpanels is refused when its content is retrieved, not when the page
            // is created.
            Assert.Throws<MissingSubpanelException>(() => page.RetrieveContent());
            page.AddSubpanel(Subpanel.Create("a", "/list"));
            // Subpanel names are unique within a page; the second "a" throws even though its path
            // differs.
            Assert.Throws<DuplicateSubpanelException>(() => page.AddSubpanel(Subpanel.Create("a", "/other")));
            // A subpanel path must be one lower-case segment after a slash: nested, relative and
            // upper-case paths are all refused.
            Assert.Throws<IllegalArgumentException>(() => Subpanel.Create("b", "/list/sub"));
            Assert.Throws<IllegalArgumentException>(() => Subpanel.Create("b", "list"));
            Assert.Throws<IllegalArgumentException>(() => Subpanel.Create("b", "/Upper"));
        }

        [Fact]
        public void SessionNotificationsReachTheClusterWithCustomerAndMarket()
        {
            // Customer c1 and market SE go with every notification of this session until a
            // property changes the market.
            var session = _connector.Session("s1", "c1", "SE");
            session.NotifyClick("T1");
            session.NotifyAddingToCart("T2");
            // The non-eSales notifications take a product key or a variant key with the other one
            // null. Passing both as null is refused, as shown in NotificationsCheckTheirArguments.
            session.NotifyNonEsalesClick("p1", null);
            session.NotifyNonEsalesAddingToCart(null, "v1");
            // Addition and removal share the type favorite and differ only by the remove element.
            session.NotifyFavoriteAddition("p1", "v1");
            session.NotifyFavoriteRemoval("p2", null);
            session.NotifyRating("p1", 4);
            // Setting the market property affects later notifications: the payment below carries
            // NO instead of SE.
            session.NotifyProperty("market", "NO");
            var order = new Order();
            // The putters chain on the added line; quantity 2, price 10.5 and cost 4 appear in the
            // encoded order as quantity=2|selling_price=10.5|cost=4.
            order.AddProduct("p1").PutQuantity(2).PutUnitSellingPrice(10.5).PutUnitCost(4);
            order.AddVariant("p2", "v2");
            session.NotifyPayment(order);
            // End is sent as a notification of its own and returns true once it reaches the
            // cluster.
            Assert.True(session.End());

            // The list is reversed because it comes newest first; the expected sequence is the
            // order of sending.
            var kinds = Notifications().Select(n => (string)n.Attribute("type")).Reverse();
            Assert.Equal(new[] { "click", "adding_to_cart", "non_esales_click", "non_esales_adding_to_cart", "favorite", "favorite", "rating", "property", "payment", "end" }, kinds);
            var click = Notifications("click").Single();
            Assert.Equal("T1", (string)click.Element("ticket"));
            Assert.Equal("s1", (string)click.Element("session_key"));
            Assert.Equal("c1", (string)click.Attribute("customer_key"));
            Assert.Equal("SE", (string)click.Attribute("market"));
            var favorites = Notifications("favorite");
            // Read newest first, the removal (true) comes before the addition (false), so
            // variant_key v1 belongs to the addition at index 1.
            Assert.Equal(new[] { "true", "false" }, favorites.Select(f => (string)f.Element("remove")));
            Assert.Equal("v1", (string)favorites[1].Element("variant_key"));
            var payment = Notifications("payment").Single();
            Assert.Equal("NO", (string)payment.Attribute("market"));
            // Lines are joined by semicolons and fields by commas, and a line without values ends
            // with a trailing comma. In this C# literal, the product and variant keys of the
            // variant line are separated by two backslashes and a comma.
            Assert.Equal("p1,PRODUCT,quantity=2|selling_price=10.5|cost=4;p2\\\\,v2,VARIANT_WITH_PRODUCT,", (string)payment.Element("order"));
        }

        [Fact]
        public void OlderPaymentFormsEncodeKeysSkusAndOrderValue()
        {
            var session = _connector.Session("s1", null, null);
            // These are the three older overloads: a list of product keys, an order value with a
            // SKU list, and an order value with a ticket.
            session.NotifyPayment("p1", "p2");
            session.NotifyPayment(99.5, new SKUList().AddProduct("p1").AddVariant("p2", "v;2"));
            session.NotifyPayment(12.0, "T9");
            var payments = Notifications("payment");
            // Index 0 is the last payment sent, the ticket form.
            Assert.Equal("T9", (string)payments[0].Element("ticket"));
            // An order value of 12.0 is written as 12, with no decimal point.
            Assert.Equal("12", (string)payments[0].Element("order_value"));
            // SKUs are joined by commas, each written as product;variant, with an empty variant
            // for a plain product. In this literal, the semicolon inside v;2 is preceded by two
            // backslashes.
            Assert.Equal("p1;,p2;v\\\\;2", (string)payments[1].Element("skus"));
            Assert.Equal("99.5", (string)payments[1].Element("order_value"));
            Assert.Equal("p1,p2", (string)payments[2].Element("product_keys"));
            // The key-list form sends no order_value element.
            Assert.Null(payments[2].Element("order_value"));
        }

        [Fact]
        public void NotificationsCheckTheirArguments()
        {
            var session = _connector.Session("s1", null, null);
            // Empty or null tickets, keys and property values are refused.
            Assert.Throws<IllegalArgumentException>(() => session.NotifyClick(""));
            Assert.Throws<IllegalArgumentException>(() => session.NotifyAddingToCart(null));
            Assert.Throws<IllegalArgumentException>(() => session.NotifyProperty("name", ""));
            Assert.Throws<IllegalArgumentException>(() => session.NotifyNonEsalesClick(null, null));
            Assert.Throws<IllegalArgumentException>(() => session.NotifyNonEsalesClick("", "v"));
            Assert.Throws<IllegalArgumentException>(() => session.NotifyFavoriteAddition("p", ""));
            Assert.Throws<IllegalArgumentException>(() => session.NotifyPayment((Order)null));
            Assert.Throws<IllegalArgumentException>(() => session.NotifyPayment(new Order()));
            // The key-list form joins keys with commas, and a product key that contains a comma is
            // refused.
            Assert.Throws<IllegalArgumentException>(() => session.NotifyPayment("p,1", "p2"));
            // An order with no lines and an empty SKU list are refused as well.
            Assert.Throws<IllegalArgumentException>(() => session.NotifyPayment(new SKUList()));
            Assert.Throws<IllegalArgumentException>(() => session.NotifyRating("", 1));
            // Refused calls send nothing, so the cluster has recorded no notification at all.
            Assert.Empty(Notifications());
        }

        [Fact]
        public void EndIsSentOnceAndIsFalseWhenTheClusterIsDown()
        {
            var session = _connector.Session("s1", null, null);
            Assert.True(session.End());
            // A second End still returns true but sends no second end notification.
            Assert.True(session.End());
            Assert.Single(Notifications("end"));

            var other = _connector.Session("s2", null, null);
            // With the cluster disposed mid-test, End on a new session returns false instead of
            // throwing.
            _cluster.Dispose();
            Assert.False(other.End());
        }

        [Fact]
        public void JavaScriptNotifierSendsPropertiesAsHeaders()
        {
            // The plain form sends no customer key, so the property notification has none.
            // NotifyWithProperties adds customer c1 and market SE.
            JavaScriptNotifier.Notify(_connector, "s1", "id1", "property", "T1", "color", "red", "p1", "5");
            JavaScriptNotifier.NotifyWithProperties(_connector, "s1", "c1", "SE", "id2", "click", "T2", "p2", null);
            var property = Notifications("property").Single();
            Assert.Equal("red", (string)property.Element("value"));
            Assert.Null(property.Attribute("customer_key"));
            var click = Notifications("click").Single();
            Assert.Equal("id2", (string)click.Element("id"));
            Assert.Equal("c1", (string)click.Attribute("customer_key"));
            Assert.Equal("SE", (string)click.Attribute("market"));
            // With null as the last argument, the click carries no rating element.
            Assert.Null(click.Element("rating"));
        }
    }
}
