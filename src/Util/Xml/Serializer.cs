/*
 * Wraps a FormattingSerializer on a shared builder and cuts away whatever reached the builder
 * between element boundaries. As a result, text is kept only when it sits directly between an
 * element's start and its end. _lastSignificantPos is the builder length after the latest start or
 * end tag, and _afterStart tells whether that tag was a start.
 */
using System;
using System.Text;
using System.Collections.Generic;
namespace Valnovo.Util.Xml {

    public class Serializer : ElementListener {

        private readonly StringBuilder _builder;
        private readonly FormattingSerializer _formattingSerializer;
        private bool _afterStart;

        public Serializer() : this(new StringBuilder()) {
        }

        private int _lastSignificantPos = -1;
        public Serializer(StringBuilder builder) {
            _builder = builder;
            _formattingSerializer = new FormattingSerializer(_builder);
        }

        public ElementListener ListenTo(Path path) {
            return this;
        }

        /// <summary>
        /// Text that followed the last end tag, such as "x" in
        /// &lt;a&gt;&lt;b/&gt;x&lt;c/&gt;&lt;/a&gt;, is truncated before the next start tag is
        /// written.
        /// </summary>
        public void Start(Path path, Dictionary<string, Attribute> attributes) {
            if (_lastSignificantPos != -1 && _lastSignificantPos < _builder.Length) {
                _builder.Length = _lastSignificantPos; // reset content from last end
            }

            _formattingSerializer.Start(path, attributes);

            _lastSignificantPos = _builder.Length;
            _afterStart = true;
        }

        public void Content(Path path, string s) {
            _formattingSerializer.Content(path, s);
        }

        public void End(Path path) {

            // When an element that had children closes, text after the last child's end is
            // dropped, such as "y" in <a><b/>y</a>.
            if (!_afterStart) {
                // Reset last start and end only
                _builder.Length = _lastSignificantPos;
            } 

            _formattingSerializer.End(path);

            _lastSignificantPos = _builder.Length;
            _afterStart = false;
        }

        public void ListenedTo(Path path, ElementListener listener) {
        }

        public override string ToString() {
            return _formattingSerializer.ToString();
        }
    }
}
