/*
 * Pulls readable error text from a server response: the trimmed text of the first message element
 * when the input is XML, the input itself otherwise, and an empty string for null.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Valnovo.ESales.Connector {
    class EsalesError {
        public static string Parse(string input) {
            if (input == null) {
                return "";
            }
            try {
                var parsedXml = XDocument.Parse(input);
                var errorTag = parsedXml.Descendants("message").FirstOrDefault();
                if (errorTag != null) {
                    return errorTag.Value.Trim();
                }
            } catch (XmlException) {
                // Ignore - return original response if we can't parse XML.
            }
            return input;
        }
    }
}
