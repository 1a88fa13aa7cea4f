/*
 * Checks client-side helpers that need no cluster. It covers the string form of FilterBuilder,
 * building, parsing, toggling and comparing Facets, signing with keys, CSS class names carrying
 * tickets, the list and dictionary codecs, slugs, the LRU cache and parsing of older cluster URLs.
 * Each test builds values directly and compares their strings or the type of exception raised. Two
 * exception types share the name IllegalArgumentException, so the alias picks the one in
 * Valnovo.Util.String, and the URL test names the other one in full.
 */
using System;
using IllegalArgumentException = Valnovo.Util.String.IllegalArgumentException;
using System.Collections.Generic;
using System.Linq;
using Valnovo.ESales.Connector;
using Valnovo.Util.Collection;
using Valnovo.Util.String;
using Xunit;
using F = Valnovo.ESales.Connector.FilterBuilder;

namespace Connector.Tests
{
    /// <summary>Filters and facets, signing, CSS classes, codecs, the LRU cache and old cluster URLs.</summary>
    public class HelperTests
    {
        [Fact]
        public void FiltersQuoteEscapeAndParenthesize()
        {
            var filter = F.And(F.Or(F.Attribute("brand", "Levi's"), F.Incremental(new[] { "title", "a:b" }, "je\\")),
                F.Not(F.Range("price", "10", "20")), F.Range("size", "1", "2", false, true), F.Not(F.Universe()));
            // Trace: the OR inside the AND gets parentheses, the quote in Levi's and the colon in
            // a:b are escaped, the backslash in je\ is doubled, and the incremental attributes are
            // comma-joined before the star. Range defaults to [ inclusive, exclusive ), and the
            // flags false, true turn it into ( and ].
            Assert.Equal("(brand:'Levi\\'s' OR title,a\\:b*:'je\\\\') AND NOT price:['10','20') AND size:('1','2'] AND NOT UNIVERSE", filter.ToString());
            // Text from FromString that contains operators is wrapped in parentheses when
            // combined.
            Assert.Equal("a:'1' OR (x AND y)", F.Or(F.Attribute("a", "1"), F.FromString("x AND y")).ToString());
            // A null operand is dropped, and FromString with false is inserted without
            // parentheses.
            Assert.Equal("a:'1' AND x", F.And(F.Attribute("a", "1"), null, F.FromString("x", false)).ToString());
            Assert.Equal("EMPTY", F.And(null, F.Empty()).ToString());
        }

        [Fact]
        public void InvalidFiltersAreRefused()
        {
            // A null bound, an empty attribute list, an empty attribute name, a null incremental
            // value, an Or of only nulls and a Not of null all raise InvalidFilterException.
            Assert.Throws<InvalidFilterException>(() => F.Range("price", null, "20"));
            Assert.Throws<InvalidFilterException>(() => F.Range(new string[0], "1", "2"));
            Assert.Throws<InvalidFilterException>(() => F.Attribute("", "x"));
            Assert.Throws<InvalidFilterException>(() => F.Incremental("a", null));
            Assert.Throws<InvalidFilterException>(() => F.Or(null, null));
            Assert.Throws<InvalidFilterException>(() => F.Not(null));
        }

        [Fact]
        public void FacetsAddToggleRangeAndRemove()
        {
            var facets = new Facets("color", "red", "blue").Add("brand", "a|b").AddRange("price", "10", "99.5");
            string text = facets.ToString();
            // ToString sorts attributes and their values, escapes | inside a value and writes a
            // range as [min,max].
            Assert.Equal("brand:a\\|b,color:blue|red,price:[10,99.5]", text);
            Assert.Equal(text, Facets.Parse(text).ToString());
            // Parse trims spaces and merges the values of a repeated attribute.
            Assert.Equal("color:blue|green|red", Facets.Parse(" color : blue|red , color:green ").ToString());
            // Toggle removes a present value, adds an absent one and returns new Facets; the check
            // after it shows that the original is unchanged.
            var toggled = facets.Toggle("color", "red").Toggle("color", "green");
            Assert.Equal("brand:a\\|b,color:blue|green,price:[10,99.5]", toggled.ToString());
            Assert.Equal(text, facets.ToString());
            Assert.Equal("", facets.Remove("color").Remove("brand").Remove("price").ToString());
            // Toggling out the last values of an attribute removes that attribute completely.
            Assert.Equal("brand:a\\|b,price:[10,99.5]", facets.Toggle("color", "red").Toggle("color", "blue").ToString());
            // A non-numeric range bound is refused by the time ToString runs; adding a plain value
            // to a range attribute and an empty attribute name in Parse are refused as well.
            Assert.Throws<ArgumentException>(() => new Facets().AddRange("price", "low", "9").ToString());
            Assert.Throws<ArgumentException>(() => Facets.Parse("price:[1,2]").Add("price", "3"));
            Assert.Throws<ArgumentException>(() => Facets.Parse(":red"));
        }

        [Fact]
        public void FacetsAreEqualByContent()
        {
            var built = new Facets("color", "red", "blue").AddRange("price", "1", "2");
            var parsed = Facets.Parse("price:[1,2],color:blue|red");
            // Equality and hash codes depend only on content, not on the order in which values
            // were added or parsed.
            Assert.Equal(built, parsed);
            Assert.Equal(built.GetHashCode(), parsed.GetHashCode());
            Assert.Equal(Facets.Parse("a:x"), Facets.Parse("a:x"));
            Assert.NotEqual(Facets.Parse("a:x"), Facets.Parse("a:y"));
            Assert.NotEqual(Facets.Parse("a:x"), Facets.Parse("b:x"));
            Assert.NotEqual(Facets.Parse("p:[1,2]"), Facets.Parse("p:[1,3]"));
        }

        [Fact]
        public void SigningHashesTheUserAndSignsWithTheKey()
        {
            var authentication = new CustomerKeyAuthentication("secret", "user@example.com");
            // CustomerKey is 64 characters long, and Token is that key signed by
            // MessageAuthentication with the same key text.
            Assert.Equal(64, authentication.CustomerKey.Length);
            Assert.Equal(new MessageAuthentication("secret").Sign(authentication.CustomerKey), authentication.Token);
            // Sign returns a fixed string for a given key and message, and a different key gives a
            // different result.
            Assert.Equal("f7bc83f430538424b13298e6aa6fb143ef4d59a14946175997479dbc2d1a3cd8", new MessageAuthentication("key").Sign("The quick brown fox jumps over the lazy dog"));
            Assert.NotEqual(new MessageAuthentication("other").Sign("m"), new MessageAuthentication("key").Sign("m"));
            var authorization = new Authorization("secret", "user@example.com");
            Assert.Equal(authentication.CustomerKey, authorization.CustomerKey);
            // Authorization derives the same customer key but a different token.
            Assert.NotEqual(authentication.Token, authorization.Token);
            // An empty key and a null message are refused.
            Assert.Throws<ArgumentException>(() => new MessageAuthentication(""));
            Assert.Throws<ArgumentException>(() => new MessageAuthentication("key").Sign(null));
        }

        [Fact]
        public void CssClassesCarryTheTicket()
        {
            var css = CssClass.Get();
            // Each method writes its own class or classes and then eS-t- followed by the ticket.
            Assert.Equal("eS-panel eS-t-T1", css.ForSiteOverlay("T1"));
            Assert.Equal("eS-click eS-t-T1", css.ForClickNotification("T1"));
            Assert.Equal("eS-addingToCart eS-t-T1", css.ForAddingToCartNotification("T1"));
            Assert.Equal("eS-panel eS-click eS-t-T1", css.ForClickNotificationAndSiteOverlay("T1"));
            // A null ticket raises NullReferenceException rather than an argument exception.
            Assert.Throws<NullReferenceException>(() => css.ForClickNotification(null));
        }

        [Fact]
        public void ListCodecEncodesAndDecodesWithEscapesAndNull()
        {
            // Separator ',', escape '\\', and '#' marks a null item.
            var codec = new ListCodec(',', '\\', '#');
            string encoded = codec.EncodeList("a,b", null, "#", "c\\d", "");
            // Trace: a,b becomes a\,b, null becomes #, a literal # becomes \#, c\d becomes c\\d,
            // and the empty string leaves nothing after the last comma.
            Assert.Equal("a\\,b,#,\\#,c\\\\d,", encoded);
            Assert.Equal(new[] { "a,b", null, "#", "c\\d", "" }, codec.DecodeList(encoded));
            // An empty string decodes to no items.
            Assert.Empty(codec.DecodeList(""));
            // The default ListCodec writes # without escaping it.
            Assert.Equal("a,#", new ListCodec().EncodeList("a", "#"));
        }

        [Theory]
        [InlineData("a\\")]
        [InlineData("a#")]
        [InlineData("#a")]
        public void ListCodecRefusesBrokenLists(string list)
        {
            // A trailing escape with nothing after it, and a # that is not the whole item, are
            // refused.
            Assert.Throws<IllegalArgumentException>(() => new ListCodec(',', '\\', '#').DecodeList(list));
        }

        [Fact]
        public void DictionaryCodecEscapesKeysAndValues()
        {
            var codec = new DictionaryCodec();
            var dictionary = new Dictionary<string, string> { { "a=b", "c,d" }, { "e", "" } };
            string encoded = codec.EncodeDictionary(dictionary);
            // Decoding must give back the same dictionary, and an entry with a second unescaped =
            // is refused.
            Assert.Equal("a\\\\=b=c\\,d,e=", encoded);
            Assert.Equal(dictionary, codec.DecodeDictionary(encoded));
            Assert.Empty(codec.DecodeDictionary(""));
            Assert.Throws<IllegalArgumentException>(() => codec.DecodeDictionary("a=b=c"));
        }

        [Fact]
        public void SlugsAreLowercaseIdentifiers()
        {
            // Trace: spaces are trimmed, é and Ö lose their accents and become lowercase, ! is
            // dropped, inner spaces become one dash, and a leading digit gets an underscore in
            // front. Text made only of dashes gives an empty slug, and null stays null.
            Assert.Equal("cafe-ol", " Café Öl!".Slugify());
            Assert.Equal("_1st-page", "1st  page".Slugify());
            Assert.Equal("", "--".Slugify());
            Assert.Null(Slugifier.Slugify(null));
        }

        /// <summary>
        /// A cache node that holds its key; Release sets Released so that a test can see when a
        /// node was let go.
        /// </summary>
        class Item : LRU<string, Item>.Node<string>
        {
            readonly string _key;
            public bool Released;

            public Item(string key) { _key = key; }
            public override string Key { get { return _key; } }
            public override void Release() { Released = true; }
        }

        class ItemFactory : LRU<string, Item>.Factory<string, Item>
        {
            public Item CreateItem(string key) { return new Item(key); }
            /// <summary>
            /// The head node has a null key.
            /// </summary>
            public Item CreateHead() { return new Item(null); }
        }

        [Fact]
        public void LruEvictsTheLeastRecentlyUsedAtItsLimit()
        {
            // Trace with limit 2: a is created and then returned again, b is added, GetExisting
            // makes a the most recent, so adding c evicts b.
            var cache = new LRU<string, Item>(new ItemFactory(), 2);
            var a = cache.Get("a");
            Assert.Same(a, cache.Get("a"));
            cache.Get("b");
            cache.GetExisting("a");
            cache.Get("c");
            Assert.Equal(2, cache.Size());
            Assert.Null(cache.GetExisting("b"));
            Assert.Same(a, cache.GetExisting("a"));
            Assert.NotNull(cache.GetExisting("c"));
            // IsConsistent checks the cache's internal structure after the eviction.
            Assert.True(cache.IsConsistent());
        }

        [Fact]
        public void OldClusterUrlsGiveHostPortAndOptions()
        {
            // https sets Ssl, the port comes from the host part, query_timeout is read, the export
            // timeout keeps its default, and the password keeps its spaces.
            var url = UrlParser.ParseUrl("https://host:8443/x?query_timeout=5&user=u&password= p ", true);
            Assert.True(url.Ssl);
            Assert.Equal("host", url.Host);
            Assert.Equal(8443, url.Port);
            Assert.Equal(5, url.QueryTimeout);
            Assert.Equal(UrlParser.ClusterUrl.DefaultExportTimeout, url.ExportTimeout);
            Assert.Equal("u", url.User);
            Assert.Equal(" p ", url.Password);
            // Without a port, the default for (false, false) applies; DefaultPort also differs by
            // its first flag when the second is true.
            Assert.Equal(UrlParser.DefaultPort(false, false), UrlParser.ParseUrl("host", false).Port);
            Assert.NotEqual(UrlParser.DefaultPort(true, true), UrlParser.DefaultPort(false, true));
        }

        [Theory]
        [InlineData("ftp://host:1")]
        [InlineData("host:port")]
        [InlineData("host:65536")]
        [InlineData("host:1?connection_timeout=x")]
        public void OldClusterUrlsRefuseBadProtocolsPortsAndTimeouts(string url)
        {
            // An ftp protocol, a non-numeric port, a port above 65535 and a non-numeric timeout
            // option are all refused.
            Assert.Throws<Valnovo.Util.Java.IllegalArgumentException>(() => UrlParser.ParseUrl(url, false));
        }
    }
}
