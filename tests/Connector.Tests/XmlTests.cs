/*
 * Exercises the XML helpers the connector builds on. These are the event parser, which feeds
 * either a registry of branch listeners or a serializer; the pull scanner and the tree built from
 * it; the escaping writer; the rule and type parsers; and slash-separated paths. The shared
 * Document mixes an attribute, repeated elements, a CDATA section and a sibling element, so one
 * string covers both branch dispatch and tree navigation.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Valnovo.ESales.Connector;
using Valnovo.Util.Xml;
using Xunit;
using Path = Valnovo.Util.Xml.Path;
using XmlWriter = Valnovo.Util.Xml.XmlWriter;

namespace Connector.Tests
{
    /// <summary>The XML helpers.</summary>
    public class XmlTests
    {
        const string Document = "<root a=\"1\"><items><item>x</item><item><![CDATA[y&z]]></item></items><name>n</name></root>";

        [Fact]
        public void ParserHandsRegisteredBranchesToTheirListeners()
        {
            // The list listener is registered at root/items and collects the text of each child
            // matching root/items/item. The CDATA content comes out unescaped as y&z.
            var items = new ListListener(Path.Parse("root/items/item"));
            var name = new ContentListener();
            var registry = new Registry();
            registry.Register("root/items", items);
            registry.Register("root/name", name);
            new XmlParser().Parse(Document, registry);
            Assert.Equal(new[] { "x", "y&z" }, items.List);
            Assert.Equal("n", name.ToString());
            // A path can be registered only once.
            Assert.Throws<System.ArgumentException>(() => registry.Register("root/name", name));
        }

        [Fact]
        public void SerializersWriteWhatTheParserReads()
        {
            var serializer = new Serializer();
            new XmlParser().Parse("<a x=\"1\">\n  <b>t</b>\n  <c/>\n</a>", serializer);
            // The regex removes whitespace before each tag, so the comparison ignores indentation;
            // an empty element is written as <c />.
            Assert.Equal("<a x=\"1\"><b>t</b><c /></a>", System.Text.RegularExpressions.Regex.Replace(serializer.ToString(), "\\s+<", "<"));
            var formatting = new FormattingSerializer();
            new XmlParser().Parse("<a><b>t</b></a>", formatting);
            // Line endings are normalised so the check does not depend on the platform's newline.
            Assert.Equal("<a>\n  <b>t</b>\n</a>", formatting.ToString().Replace("\r\n", "\n"));
        }

        [Fact]
        public void ScannerBuildsTreesAndRefusesAWrongEndTag()
        {
            var tree = XmlTree.Parse(new XmlScanner(new StringReader(Document)));
            Assert.Equal("root", tree.Name);
            Assert.Equal("1", tree.Attributes["a"]);
            var items = tree.FirstChild("items");
            Assert.Equal(2, items.Children.Count);
            Assert.Equal("x", items.Children[0].Characters);
            Assert.Equal("root/items", items.Path.ToString());
            // IndexOfChild is zero-based, so name, the second child, is at index 1.
            Assert.Equal(2, tree.IndexOfChild("name") + 1);

            var scanner = new XmlScanner(new StringReader("<a><b/></a>"));
            Assert.Equal("a", scanner.StartTag());
            Assert.Equal("b", scanner.StartTag());
            // The scanner checks an end tag against the name it is given, and the tree parser
            // reports mismatched tags as XmlException.
            Assert.Throws<FormatException>(() => scanner.EndTag("c"));
            Assert.Throws<System.Xml.XmlException>(() => XmlTree.Parse(new XmlScanner(new StringReader("<a><b></a>"))));
        }

        [Fact]
        public void WriterEscapesTextAndAttributes()
        {
            var buffer = new StringBuilder();
            var writer = new XmlWriter(buffer);
            // In the expected header, version stays 1.0 and encoding UTF-8 whatever version
            // attribute is passed, and its values are single-quoted. Element attributes are
            // double-quoted.
            writer.AppendXmlHeader(new Attribute("standalone", "yes"), new Attribute("version", "2"))
                .AppendStartTag("a", new List<Attribute> { new Attribute("q", "\"<'") })
                .AppendCData("x & y > z")
                .AppendEndTag("a");
            writer.Flush();
            // Per the expected string, AppendCData writes escaped text rather than a CDATA
            // section.
            Assert.Equal("<?xml version='1.0' encoding='UTF-8' standalone='yes'?><a q=\"&quot;&lt;&apos;\">x &amp; y &gt; z</a>", buffer.ToString());
        }

        [Fact]
        public void RuleAndTypeParsersCollectTheirLists()
        {
            var rules = new RuleParser();
            rules.Parse(StandIn.Text("<rules><scan_rules><class>A</class><class>B</class></scan_rules><string_rules><class>C</class></string_rules></rules>"));
            Assert.Equal(new[] { "A", "B" }, rules.ScanRules);
            Assert.Equal(new[] { "C" }, rules.StringRules);
            // The rule parser sorts class names by their parent section, and the type parser
            // returns the type names in document order.
            Assert.Equal(new[] { "text", "int" }, new TypeParser().Parse(StandIn.Text("<types><type>text</type><type>int</type></types>")));
        }

        [Fact]
        public void PathsParseCompareAndSlice()
        {
            var path = Path.Parse("a/b/c");
            Assert.Equal(3, path.Length);
            // Parent drops the last segment, and Suffix(n) keeps the last n segments.
            Assert.Equal("a/b", path.Parent.ToString());
            Assert.True(path.StartsWith(Path.Parse("a/b")));
            Assert.True(path.EndsWith(Path.Parse("c")));
            Assert.Equal("b/c", path.Suffix(2).ToString());
            Assert.Equal("c", path.Suffix(1).ToString());
            // A prefix sorts before the longer path.
            Assert.True(Path.Parse("a/b").CompareTo(path) < 0);
        }
    }
}
