/*
 * Reads an XML types document and collects the text of every types/type element into a list, which
 * is returned wrapped in a ReadOnlyList.
 */
using System.Collections.Generic;
using System.IO;
using Valnovo.Util.Collection;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector
{

    /// <summary>Parses a types document.</summary>
    public class TypeParser
    {
        /// <summary>Parses a types document.</summary>
        public IList<string> Parse(Stream stream)
        {
            var items = new ListListener(Util.Xml.Path.Parse("types/type"));
            var parser = new XmlParser();
            parser.Parse(stream, items);
            return new ReadOnlyList<string>(items.List);
        }
    }
}
