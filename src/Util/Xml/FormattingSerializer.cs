/*
 * Re-emits the elements it receives as indented XML into a StringBuilder through
 * System.Xml.XmlWriter. It remembers which slice of the builder belongs to the first element it
 * saw. Because the builder may be shared, _start and _end bound the output of that root element,
 * and ToString returns only that slice.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;
namespace Valnovo.Util.Xml {

    public class FormattingSerializer : ElementListener {

        private readonly StringBuilder _builder;
        private readonly System.Xml.XmlWriter _printer;
        
        public FormattingSerializer() : this(new StringBuilder()) {
        }

        /// <summary>
        /// Writes indented output with no XML declaration, so the captured text starts at the root
        /// tag.
        /// </summary>
        private static XmlWriterSettings ConfigureXmlWriter() {
            return new XmlWriterSettings { Indent = true, CloseOutput = false, OmitXmlDeclaration = true, Encoding = Encoding.UTF8 };
        }

        /// <summary>
        /// A value of -1 means not recorded yet: either no root has started or the root has not yet
        /// closed.
        /// </summary>
        private int _start = -1;
        private int _end = -1;
        private Path _root = null;
        public FormattingSerializer(StringBuilder builder) {
            _builder = builder;
            _printer = System.Xml.XmlWriter.Create(_builder, ConfigureXmlWriter());
        }

        public ElementListener ListenTo(Path path) {
            return this;
        }

        public void Start(Path path, Dictionary<string, Attribute> attributes) {
            // The first Start fixes the root and the builder offset where its output begins.
            if (_root == null) {
                _root = path;
                _start = _builder.Length;
            }

            // The element name is written through its ToString, and attributes follow in
            // dictionary order.
            _printer.WriteStartElement(path.Element.ToString());
            foreach (var attribute in attributes.Values)
                _printer.WriteAttributeString(attribute.Name, attribute.Value);
        }

        public void Content(Path path, string s) {
            _printer.WriteValue(s);
        }

        public void End(Path path) {
            _printer.WriteEndElement();

            // Closing the root flushes, so the end offset covers everything the writer buffered.
            if (_root != null && _root.Equals(path)) {
                _printer.Flush();
                _end = _builder.Length;
            }
        }
        public void ListenedTo(Path path, ElementListener listener) {
        }

        /// <summary>
        /// Returns empty before any Start; while the root is still open, it flushes and returns
        /// everything from _start onward.
        /// </summary>
        public override string ToString() {
            if (_start == -1) {
                return "";
            }
            
            if (_end == -1) {
                _printer.Flush();
                return _builder.ToString(_start, _builder.Length - _start);
            }
            
            return _builder.ToString(_start, _end - _start);
        }
    }
}
