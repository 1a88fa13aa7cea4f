/*
 * Checks how PanelParser turns a panel answer into PanelContent: tickets, attributes, nested
 * subpanels, errors and each result format with its ResultAs accessor. Parse wraps a fragment in
 * the response and content elements and parses it under the path /page. Result builds a panel
 * whose single result uses the given format and is followed by an attributes element, so each
 * result test also proves that reading resumes after the result. Accessors that do not match the
 * result type, and unknown formats, are expected to raise.
 */
using System.Linq;
using Valnovo.ESales.Connector;
using Xunit;
using IllegalArgumentException = Valnovo.ESales.Connector.IllegalArgumentException;

namespace Connector.Tests
{
    /// <summary>Panel answers and each result format.</summary>
    public class PanelParserTests
    {
        static PanelContent Parse(string panel)
        {
            // /page is the panel's own path; subpanel paths are built below it.
            return new PanelParser(Path.Parse("/page")).Parse(StandIn.Text("<?xml version=\"1.0\"?>\n<response>\n <content>" + panel + "</content>\n</response>"));
        }

        static PanelContent Result(string format, string content)
        {
            // The attributes element after the result must still be read, so the parser cannot
            // stop at the end of the result.
            return Parse("<panel><result format=\"" + format + "\"><" + format + ">" + content + "</" + format + "></result><attributes><after>1</after></attributes></panel>");
        }

        [Fact]
        public void SubpanelsAttributesAndTicketsAreRead()
        {
            var page = Parse("<panel ticket=\"P\"><attributes><title><![CDATA[A & B]]></title><empty></empty></attributes>"
                + "<panel role=\"left\" ticket=\"L\"><panel role=\"inner\"><result format=\"count\"><count>7</count></result></panel></panel>"
                + "<panel role=\"right\"><error_message><message>No such panel</message></error_message></panel></panel>");
            Assert.Equal("P", page.Ticket);
            // CDATA text comes back unescaped, and an empty element gives an empty string.
            Assert.Equal("A & B", page.Attributes["title"]);
            Assert.Equal("", page.Attributes["empty"]);
            // A panel with subpanels is a zone and has no result of its own.
            Assert.True(page.IsZone);
            Assert.Equal(new[] { "left", "right" }, page.Subpanels.Select(p => p.Path.SimpleName));
            Assert.Equal("L", page.Subpanel("left").Ticket);
            // Subpanel takes a slash-separated relative path, and the nested path is built from
            // /page.
            Assert.Equal(7, page.Subpanel("left/inner").ResultAsCount().Value);
            Assert.Equal("/page/left/inner", page.Subpanel("left/inner").Path.ToString());
            Assert.True(page.HasSubpanel("left/inner"));
            Assert.False(page.HasSubpanel("missing"));
            // A missing subpanel gives a value without a result instead of raising.
            Assert.False(page.Subpanel("missing").HasResult);
            Assert.False(page.HasResult);

            var right = page.Subpanel("right");
            // An error message counts as a result: Error holds the message, and ResultAsProducts
            // raises PanelException with it.
            Assert.True(right.HasResult);
            Assert.Equal("No such panel", right.Error);
            Assert.Equal("No such panel", Assert.Throws<PanelException>(() => right.ResultAsProducts()).Message);
            // A subpanel without a role attribute is refused.
            Assert.Throws<IllegalArgumentException>(() => Parse("<panel><panel><attributes/></panel></panel>"));
        }

        [Fact]
        public void EmptyElementsEndWhereTheyStand()
        {
            // Self-closing panel, attributes, error_message and result elements must not absorb
            // their following siblings, so the later after attribute is still read and Error stays
            // null.
            var page = Parse("<panel><panel role=\"a\"/><panel role=\"b\"><attributes/><error_message/><result format=\"count\"/>"
                + "<attributes><after>1</after></attributes></panel></panel>");
            Assert.Equal(new[] { "a", "b" }, page.Subpanels.Select(p => p.Path.SimpleName));
            Assert.Equal("1", page.Subpanel("b").Attributes["after"]);
            Assert.Null(page.Subpanel("b").Error);
        }

        [Fact]
        public void ProductsAndAds()
        {
            // A product's ticket comes from its attribute, and the empty note element becomes an
            // empty string.
            var products = Result("products", "<product ticket=\"t1\"><product_key>p1</product_key><title>Shoe</title><note/></product><product ticket=\"t2\"><product_key>p2</product_key></product>");
            var list = products.ResultAsProducts().List;
            Assert.Equal(new[] { "t1", "t2" }, list.Select(p => p.Ticket));
            Assert.Equal("Shoe", list[0].Attributes["title"]);
            Assert.Equal("", list[0].Attributes["note"]);
            Assert.Equal("1", products.Attributes["after"]);
            Assert.Equal(Valnovo.ESales.Connector.Result.ResultType.Products, products.Result().Type);

            var ads = Result("ads", "<ad ticket=\"a\"><ad_key>a1</ad_key></ad>").ResultAsAds().List.Single();
            Assert.Equal("a", ads.Ticket);
            Assert.Equal("a1", ads.Attributes["ad_key"]);
        }

        [Fact]
        public void PhrasesValuesAndFacets()
        {
            Assert.Equal(new[] { "shoe", "shirt" }, Result("completions", "<phrase ticket=\"c1\">shoe</phrase><phrase>shirt</phrase>").ResultAsCompletions().List.Select(p => p.Text));
            Assert.Equal("c2", Result("corrections", "<phrase ticket=\"c2\">shoe</phrase>").ResultAsCorrections().List.Single().Ticket);
            Assert.Equal("red shoe", Result("phrases", "<phrase ticket=\"c3\">red shoe</phrase>").ResultAsPhrases().List.Single().Text);

            var value = Result("values", "<value count=\"3\" ticket=\"v\">red</value>").ResultAsValues().List.Single();
            // A value without a selected attribute is not selected.
            Assert.Equal(("red", 3, "v", false), (value.Text, value.Count, value.Ticket, value.Selected));

            // A facet without values gives an empty Values list.
            var facets = Result("facet_list", "<facet attribute=\"color\"><value count=\"3\" selected=\"true\" ticket=\"t\">red</value><value count=\"1\">blue</value></facet><facet attribute=\"size\"/>").ResultAsFacetList().List;
            Assert.Equal(new[] { "color", "size" }, facets.Select(f => f.Attribute));
            Assert.True(facets[0].Values[0].Selected);
            Assert.Equal("blue", facets[0].Values[1].Text);
            Assert.Empty(facets[1].Values);

            var range = Result("facet_range", "<min>10</min><max>99</max>").ResultAsFacetRange();
            Assert.Equal(("10", "99"), (range.Min, range.Max));
        }

        [Fact]
        public void CategoriesCountAndNull()
        {
            var list = Result("category_list", "<category key=\"k\" display_name=\"Shoes\" count=\"3\" ticket=\"t\"/>").ResultAsCategoryList().Single();
            Assert.Equal(("k", "Shoes", 3, "t"), (list.Key, list.DisplayName, list.Count, list.Ticket));

            // The tree root has null Data; children keep document order at every depth.
            var tree = Result("category_tree", "<category key=\"a\" count=\"2\"><category key=\"a1\" count=\"1\"/><category key=\"a2\"><category key=\"a21\"/></category></category><category key=\"b\"/>").ResultAsCategoryTree();
            Assert.Null(tree.Data);
            Assert.Equal(new[] { "a", "b" }, tree.Children.Select(c => c.Data.Key));
            Assert.Equal(new[] { "a1", "a2" }, tree.Children[0].Children.Select(c => c.Data.Key));
            Assert.Equal("a21", tree.Children[0].Children[1].Children.Single().Data.Key);

            Assert.Equal(0, Result("count", "0").ResultAsCount().Value);
            // A null result means no result, yet the attributes after it are still read.
            var none = Parse("<panel><result format=\"null\"><null/></result><attributes><after>1</after></attributes></panel>");
            Assert.False(none.HasResult);
            Assert.Equal("1", none.Attributes["after"]);
        }

        [Fact]
        public void WrongAccessorsAndUnknownFormatsRaise()
        {
            var count = Result("count", "5");
            // A mismatched accessor raises ResultTypeException, even for an empty values result;
            // an unknown format raises InvalidResultException both during parsing and from
            // GetInstance.
            Assert.Throws<ResultTypeException>(() => count.ResultAsProducts());
            Assert.Throws<ResultTypeException>(() => count.ResultAsCategoryTree());
            Assert.Throws<ResultTypeException>(() => Result("values", "").ResultAsFacetList());
            Assert.Throws<InvalidResultException>(() => Result("histogram", "1"));
            Assert.Throws<InvalidResultException>(() => Valnovo.ESales.Connector.Result.GetInstance("histogram"));
        }
    }
}
