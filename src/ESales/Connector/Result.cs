/*
 * Turns the result element of a panel answer, read from an XmlReader, into typed objects.
 * GetInstance picks an empty subclass by the format attribute, and the caller then runs Parse with
 * the reader on the result start tag. Parse walks to the single format element and routes each
 * child element to the subclass's ParseItem and each text node to ParseText. Every reading helper
 * leaves the reader on the end tag of the element it was given, so the enclosing loop's next Read
 * lands on the following sibling. Lists, facets and category trees fill collections owned by the
 * result objects.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Valnovo.ESales.Connector
{
    /// <summary>
    /// The result of a panel: the one element inside &lt;result format="FORMAT"&gt;, named as its
    /// format. Parse reads that element and stops on its end tag, never past &lt;/result&gt;.
    /// </summary>
    public abstract class Result
    {
        public enum ResultType
        {
            Null,
            Products,
            Ads,
            Count,
            Completions,
            Corrections,
            Phrases,
            Values,
            FacetList,
            FacetRange,
            CategoryList,
            CategoryTree
        }

        public abstract ResultType Type { get; }

        /// <summary>True for the null format, where the panel holds no result.</summary>
        public bool NullResult
        {
            get { return Type == ResultType.Null; }
        }

        /// <summary>The empty result of a format; an unknown format raises InvalidResultException.</summary>
        public static Result GetInstance(string format)
        {
            // Formats compare case-sensitively. category_tree starts as a CategoryNode with null
            // data, so the result object itself is the tree's root.
            switch (format)
            {
                case "null": return new NullFormat();
                case "products": return new Products();
                case "ads": return new Ads();
                case "count": return new Count();
                case "completions": return new Completions();
                case "corrections": return new Corrections();
                case "phrases": return new Phrases();
                case "values": return new Values();
                case "facet_list": return new FacetList();
                case "facet_range": return new FacetRange();
                case "category_list": return new CategoryList();
                case "category_tree": return new CategoryNode(null);
            }
            throw new InvalidResultException("Unknown result format: " + format);
        }

        /// <summary>
        /// Starts on the result start tag. Moves to the format element, hands each of its child
        /// elements to ParseItem and its text to ParseText, and stops on its end tag.
        /// </summary>
        internal void Parse(XmlReader reader)
        {
            // An empty <result/> has no format element, so the result stays as GetInstance built
            // it.
            if (reader.IsEmptyElement)
            {
                return;
            }
            // Skips whitespace, comments and the like up to the first child element. Reaching an
            // end element first means the result element had no child element, and the reader is
            // left on that end tag.
            while (reader.Read() && reader.NodeType != XmlNodeType.Element)
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    return;
                }
            }
            // Read returned false at the end of input, or the format element is empty, like
            // <products/>. Either way nothing is added, and in the second case the reader stays on
            // that empty element.
            if (reader.NodeType != XmlNodeType.Element || reader.IsEmptyElement)
            {
                return;
            }
            // The format element's depth decides which end tag stops the loop. An end tag of a
            // nested element always has a greater depth.
            int depth = reader.Depth;
            // ParseItem must leave the reader on the child's end tag, or on the child itself when
            // it is empty. Otherwise the loop would go on into the child and hand its inner
            // elements to ParseItem as if they were items. Text lying directly under the format
            // element, as in <count>42</count>, goes to ParseText.
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    ParseItem(reader);
                }
                else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                {
                    ParseText(reader.Value);
                }
            }
        }

        /// <summary>Reads one child element of the format element and stops on its end tag.</summary>
        internal virtual void ParseItem(XmlReader reader)
        {
            // The base consumes and discards the child's content so the reader ends on its end
            // tag, which keeps Parse's loop at the right level for formats that expect no child
            // elements.
            ReadText(reader);
        }

        /// <summary>
        /// Text directly inside the format element is dropped unless a subclass overrides this;
        /// only Count does.
        /// </summary>
        internal virtual void ParseText(string text)
        {
        }

        /// <summary>The text of the element the reader is on; stops on its end tag.</summary>
        static string ReadText(XmlReader reader)
        {
            // An empty element has no end tag to read to, so the reader stays on it and the text
            // is empty.
            if (reader.IsEmptyElement)
            {
                return "";
            }
            StringBuilder text = new StringBuilder();
            int depth = reader.Depth;
            // Text of nested elements is appended too, since everything up to the element's own
            // end tag counts: <a>x<b>y</b></a> gives xy.
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA
                    || reader.NodeType == XmlNodeType.SignificantWhitespace || reader.NodeType == XmlNodeType.Whitespace)
                {
                    text.Append(reader.Value);
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Hands each child element of the element the reader is on to readChild, which stops on
        /// the child's end tag; stops on the element's own end tag.
        /// </summary>
        static void ReadChildren(XmlReader reader, System.Action<XmlReader> readChild)
        {
            // An empty element has no children and no end tag, so the reader stays on it.
            if (reader.IsEmptyElement)
            {
                return;
            }
            int depth = reader.Depth;
            // Only element children go to readChild. Text and comments between them are skipped.
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    readChild(reader);
                }
            }
        }

        static int ReadCount(XmlReader reader)
        {
            string count = reader.GetAttribute("count");
            // A missing count attribute gives 0. A value that is not an integer makes int.Parse
            // throw FormatException.
            return count == null ? 0 : int.Parse(count);
        }

        sealed class NullFormat : Result
        {
            public override ResultType Type { get { return ResultType.Null; } }
        }

        /// <summary>A result that is a list of items.</summary>
        public abstract class ListResult<T> : Result
        {
            /// <summary>
            /// Created once and never replaced. Each subclass's ParseItem appends to it in document
            /// order.
            /// </summary>
            private readonly IList<T> _list = new List<T>();

            public IList<T> List { get { return _list; } }
        }

        /// <summary>A product or an ad: its ticket and its attributes, one element each.</summary>
        public abstract class Item
        {
            private readonly IDictionary<string, string> _attributes = new Dictionary<string, string>();

            public string Ticket { get; internal set; }

            public IDictionary<string, string> Attributes
            {
                get { return _attributes; }
            }

            internal static T Parse<T>(XmlReader reader, T item) where T : Item
            {
                // The ticket is taken while the reader is still on the item's start tag, before
                // ReadChildren moves it; it is null when absent.
                item.Ticket = reader.GetAttribute("ticket");
                ReadChildren(reader, attribute =>
                {
                    string name = attribute.Name;
                    // Each child element becomes one attribute keyed by its element name. A
                    // repeated name keeps only the last text, so two <color> elements leave the
                    // second one's value.
                    item._attributes[name] = ReadText(attribute);
                });
                return item;
            }
        }

        public sealed class Product : Item
        {
        }

        public sealed class Ad : Item
        {
        }

        public sealed class Products : ListResult<Product>
        {
            public override ResultType Type { get { return ResultType.Products; } }

            /// <summary>Reads one product element and stops on its end tag.</summary>
            public static Product ParseProduct(XmlReader reader)
            {
                return Item.Parse(reader, new Product());
            }

            internal override void ParseItem(XmlReader reader)
            {
                List.Add(ParseProduct(reader));
            }
        }

        public sealed class Ads : ListResult<Ad>
        {
            public override ResultType Type { get { return ResultType.Ads; } }

            internal override void ParseItem(XmlReader reader)
            {
                List.Add(Item.Parse(reader, new Ad()));
            }
        }

        public sealed class Count : Result
        {
            public override ResultType Type { get { return ResultType.Count; } }

            public int Value { get; private set; }

            internal override void ParseText(string text)
            {
                // Surrounding whitespace is trimmed, so <count> 42 </count> gives 42. Non-numeric
                // or blank text throws FormatException, and an empty element leaves Value at 0.
                Value = int.Parse(text.Trim());
            }
        }

        public sealed class Phrase
        {
            public string Text { get; internal set; }
            public string Ticket { get; internal set; }
        }

        /// <summary>Completions, corrections and phrases: a list of phrases.</summary>
        public abstract class PhraseList : ListResult<Phrase>
        {
            internal override void ParseItem(XmlReader reader)
            {
                // The ticket is read first because ReadText moves the reader to the end tag. The
                // phrase text is the element's whole text content.
                string ticket = reader.GetAttribute("ticket");
                List.Add(new Phrase { Ticket = ticket, Text = ReadText(reader) });
            }
        }

        public sealed class Completions : PhraseList
        {
            public override ResultType Type { get { return ResultType.Completions; } }
        }

        public sealed class Corrections : PhraseList
        {
            public override ResultType Type { get { return ResultType.Corrections; } }
        }

        public sealed class Phrases : PhraseList
        {
            public override ResultType Type { get { return ResultType.Phrases; } }
        }

        /// <summary>A value of an attribute; Selected is set only in facet lists.</summary>
        public sealed class AttributeValue
        {
            public string Text { get; internal set; }
            public int Count { get; internal set; }
            public string Ticket { get; internal set; }
            public bool Selected { get; internal set; }

            internal static AttributeValue Parse(XmlReader reader)
            {
                // All attributes are taken while the reader is on the start tag, before ReadText
                // consumes the content. Selected is true only for the exact string true, so True
                // or 1 give false.
                var value = new AttributeValue { Count = ReadCount(reader), Ticket = reader.GetAttribute("ticket"), Selected = reader.GetAttribute("selected") == "true" };
                value.Text = ReadText(reader);
                return value;
            }
        }

        public sealed class Values : ListResult<AttributeValue>
        {
            public override ResultType Type { get { return ResultType.Values; } }

            internal override void ParseItem(XmlReader reader)
            {
                List.Add(AttributeValue.Parse(reader));
            }
        }

        public sealed class Facet
        {
            private readonly IList<AttributeValue> _values = new List<AttributeValue>();

            public string Attribute { get; internal set; }

            public IList<AttributeValue> Values { get { return _values; } }
        }

        public sealed class FacetList : ListResult<Facet>
        {
            public override ResultType Type { get { return ResultType.FacetList; } }

            internal override void ParseItem(XmlReader reader)
            {
                // The facet is listed before its values are read. Each child element of the facet
                // element then becomes one AttributeValue, in order.
                var facet = new Facet { Attribute = reader.GetAttribute("attribute") };
                List.Add(facet);
                ReadChildren(reader, value => facet.Values.Add(AttributeValue.Parse(value)));
            }
        }

        public sealed class FacetRange : Result
        {
            public override ResultType Type { get { return ResultType.FacetRange; } }

            public string Min { get; private set; }
            public string Max { get; private set; }

            internal override void ParseItem(XmlReader reader)
            {
                // The name is read first since ReadText moves the reader. Children other than min
                // and max are consumed and ignored, and a repeated min or max keeps the last. Both
                // stay null when absent and are kept as text, not numbers.
                string name = reader.Name;
                string text = ReadText(reader);
                if (name == "min")
                {
                    Min = text;
                }
                else if (name == "max")
                {
                    Max = text;
                }
            }
        }

        public sealed class CategoryData
        {
            public string Key { get; internal set; }
            public string DisplayName { get; internal set; }
            public int Count { get; internal set; }
            public string Ticket { get; internal set; }

            internal static CategoryData Parse(XmlReader reader)
            {
                // Reads attributes only and leaves the reader on the start tag, so callers must
                // consume the element's content themselves.
                return new CategoryData { Key = reader.GetAttribute("key"), DisplayName = reader.GetAttribute("display_name"), Count = ReadCount(reader), Ticket = reader.GetAttribute("ticket") };
            }
        }

        public sealed class CategoryList : ListResult<CategoryData>
        {
            public override ResultType Type { get { return ResultType.CategoryList; } }

            internal override void ParseItem(XmlReader reader)
            {
                List.Add(CategoryData.Parse(reader));
                // Consumes the category element's content so the reader ends on its end tag.
                // Anything nested, even further category elements, is skipped rather than listed.
                ReadText(reader);
            }
        }

        /// <summary>A node of a category tree; the root has no data.</summary>
        public sealed class CategoryNode : Result
        {
            private readonly IList<CategoryNode> _children = new List<CategoryNode>();

            internal CategoryNode(CategoryData data)
            {
                Data = data;
            }

            public override ResultType Type { get { return ResultType.CategoryTree; } }

            public CategoryData Data { get; private set; }

            public IList<CategoryNode> Children { get { return _children; } }

            internal override void ParseItem(XmlReader reader)
            {
                // The node is attached before its own children are read.
                var child = new CategoryNode(CategoryData.Parse(reader));
                _children.Add(child);
                // Passing the child's ParseItem makes the recursion: each nested element becomes a
                // node under the element that contains it, to any depth. For example, a category
                // with key a holding one with key b gives root, then a, then b.
                ReadChildren(reader, child.ParseItem);
            }
        }
    }
}
