/*
 * Hands the stream to an XmlParser with a ListListener bound to the path markets/market and
 * returns the listener's list wrapped read-only.
 */
using Valnovo.Util.Xml;
using System.Collections.Generic;
using System.IO;

namespace Valnovo.ESales.Connector {
internal class MarketParser {

    public IList<string> Parse(Stream stream) {
        var markets = new ListListener(Valnovo.Util.Xml.Path.Parse("markets/market"));
        new XmlParser().Parse(stream, markets);
        return new Valnovo.Util.Collection.ReadOnlyList<string>(markets.List);
    }
}
}
