/*
 * Reads an XML response stream and collects product attribute and ad attribute values into two
 * lists, using one path listener for each section. The list properties read the listeners' lists,
 * so they only reflect what a Parse call has fed them.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Valnovo.Util.Xml;
using Path = Valnovo.Util.Xml.Path;

namespace Valnovo.ESales.Connector
{
    class AttributeParser
    {
        private readonly ListListener productAttributeListener = new ListListener(Util.Xml.Path.Parse("response/function/attributes/product_attributes/attribute"));
        private readonly ListListener adAttributeListener = new ListListener(Util.Xml.Path.Parse("response/function/attributes/ad_attributes/attribute"));

        public void Parse(Stream stream)
        {
            var parser = new XmlParser();
            var registry = new Registry();

            // Each listener is registered on the parent element, while its own path names the
            // repeated attribute child it collects.
            registry.Register("response/function/attributes/product_attributes", productAttributeListener);
            registry.Register("response/function/attributes/ad_attributes", adAttributeListener);

            parser.Parse(stream, registry);
        }

        public IList<String> ProductAttributes { get { return productAttributeListener.List; } }
        public IList<String> AdAttributes { get { return adAttributeListener.List; } }
    }
}
