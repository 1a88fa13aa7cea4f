/*
 * Entry point that wraps a string, stream or TextReader in an XmlReader and runs an XmlHandler
 * over it with the given listener.
 */
using System.IO;
using System.Xml;

namespace Valnovo.Util.Xml
{
    public class XmlParser
    {
        public void Parse(string xml, ElementListener listener)
        {
            Parse(new StringReader(xml), listener);
        }

        /// <summary>
        /// Whitespace-only text, processing instructions and comments never reach the listener;
        /// CloseInput false leaves the caller's stream or reader open after the XmlReader is
        /// disposed.
        /// </summary>
        private static XmlReaderSettings ConfigureReader()
        {
            return new XmlReaderSettings
                       {IgnoreWhitespace = true, IgnoreProcessingInstructions = true, 
                        IgnoreComments = true, CloseInput = false};
        }

        public void Parse(Stream xmlStream, ElementListener listener)
        {
            using (XmlReader xml = XmlReader.Create(xmlStream, ConfigureReader()))
            {
                Parse(xml, listener);    
            }
        }

        public void Parse(TextReader xml, ElementListener listener)
        {
            using (XmlReader xr = XmlReader.Create(xml, ConfigureReader()))
            {
                Parse(xr, listener);    
            }
        }

        /// <summary>
        /// Disposing xr is left to the caller.
        /// </summary>
        public void Parse(XmlReader xr, ElementListener listener)
        {
            new XmlHandler(xr, listener).Parse();
        }
    }
}
