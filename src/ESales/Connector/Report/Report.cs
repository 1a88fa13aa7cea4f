/*
 * Base class of the report types: it holds the time interval and the parsed XML tree, and exports
 * that tree as XML. It also offers helpers that the subclasses' Parse methods use to fail fast on
 * missing elements or attributes. Each subclass supplies its own ExportToExcel.
 */
using System;
using System.IO;
using System.Text;
using Valnovo.Util.Xml;
using Valnovo.ESales.Connector.Time;
using FormatException = Valnovo.Util.Xml.FormatException;

namespace Valnovo.ESales.Connector.Report {

    public abstract class Report {
        private readonly TimeInterval _invl;
        private readonly XmlTree _asXml;
       
        /// <summary>
        /// Internal, so only this assembly can call it; both arguments must be non-null, otherwise
        /// IllegalArgumentException is thrown before any field is set.
        /// </summary>
        internal Report(TimeInterval invl, XmlTree asXml) {
            if (invl == null) {
                throw new IllegalArgumentException("Argument range cannot be null.");
            }
            if (asXml == null) {
                throw new IllegalArgumentException("Argument asXml cannot be null.");
            }

            _invl = invl;
            _asXml = asXml;
        }

        public TimeInterval TimeInterval {
            get { return _invl; }
        }

        /// <summary>
        /// Writes the header and then the stored tree to the file with UTF-8 encoding, flushing
        /// before closing.
        /// </summary>
        public void ExportToXml(FileInfo f) {
            var writer = new XmlWriter(f, "UTF-8");
            writer.AppendXmlHeader();
            _asXml.WriteTo(writer);

            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Builds the same output in a string, then encodes it with Encoding.UTF8.GetBytes, which
        /// adds no byte order mark. The returned MemoryStream starts at position 0.
        /// </summary>
        public Stream ExportToXml() {
            var asString = new StringBuilder();
            var writer = new XmlWriter(asString);
            writer.AppendXmlHeader();
            _asXml.WriteTo(writer);

            writer.Flush();
            writer.Close();
            return new MemoryStream(Encoding.UTF8.GetBytes(asString.ToString()));
        }

        public abstract void ExportToExcel(FileInfo f);

        /// <summary>
        /// Minute precision on a 24-hour clock with no seconds; used for the interval and slot
        /// cells in the Excel exports.
        /// </summary>
        internal static string DateTimeFormat { get { return "yyyy-MM-dd HH:mm"; } }

        /// <summary>
        /// Checks presence only, in argument order, and throws on the first missing child; content,
        /// order and duplicates are not checked.
        /// </summary>
        internal static void CheckElem(XmlTree tree, params string[] children) {
            foreach (var c in children) {
                if (tree.FirstChild(c) == null) {
                    throw new FormatException("Missing element in XML: " + c + ". Expected in " + tree.Name + ".");
                }
            }
        }
        /// <summary>
        /// Same pattern for attributes, looked up by exact key in Attributes.
        /// </summary>
        internal static void CheckAttr(XmlTree tree, params string[] attrs) {
            foreach (var c in attrs) {
                if (!tree.Attributes.ContainsKey(c)) {
                    throw new FormatException("Missing element in XML: " + c + ". Expected in " + tree.Name + ".");
                }
            }
        }
    }

    public class ReportException : Exception {
        public ReportException(string message, Exception cause) : base(message, cause) {
        }
    }
}
