/*
 * Captures an element's attributes and its inner content as one string. Text is appended directly,
 * and each direct child element gets a Serializer writing into the same builder, so markup and
 * text interleave in document order.
 */
using System.Text;
using System.Collections.Generic;
using System;
namespace Valnovo.Util.Xml
{
    public class ContentListener : ElementListener
    {
        private Dictionary<string, Attribute> _attributes;

        public System.Collections.Generic.Dictionary<string, Attribute> Attributes
        {
            get { return _attributes; }
        }

        private readonly StringBuilder _builder = new StringBuilder();

        /// <summary>
        /// Creates a new Serializer per direct child; deeper descendants stay with that Serializer
        /// because it returns itself.
        /// </summary>
        public ElementListener ListenTo(Path path)
        {
            return new Serializer(_builder);
        }

        /// <summary>
        /// Clears the builder so that a reused listener, such as the one ListListener shares across
        /// items, holds only the current element.
        /// </summary>
        public void Start(Path path, System.Collections.Generic.Dictionary<string, Attribute> attributes)
        {
            _attributes = attributes;
            _builder.Length = 0;
        }

        public void Content(Path path, string s)
        {
            _builder.Append(s);
        }

        public void End(Path path)
        {
        }

        public void ListenedTo(Path path, ElementListener listener)
        {
        }

        public override string ToString()
        {
            return _builder.ToString();
        }
    }
}
