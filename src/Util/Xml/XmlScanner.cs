/*
 * Offers a pull interface over XML with one node of lookahead. _next holds the node about to be
 * consumed and _current the node just consumed. Callers ask for a start tag, text, an end tag or
 * the current element's attributes, in the order they expect them. Only elements, text and end
 * tags are kept, and Move passes over every other node type. Empty elements get a synthetic end
 * tag, so callers can treat <a/> like <a></a>.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Valnovo.Util.Xml
{
    public class XmlScanner
    {
        /// <summary>
        /// Snapshot of one node; being a struct, assigning it copies the fields, while the
        /// Attributes list itself is shared.
        /// </summary>
        private struct State
        {
            internal string Name;
            internal string Text;
            internal List<Attribute> Attributes;
            internal XmlNodeType Type;
            internal bool IsEmptyElement; 

            public override string ToString()
            {
                switch (Type)
                {
                    case XmlNodeType.Element:
                        return IsEmptyElement ? "<" + Name + " ... />" : "<" + Name + " ... >";
                    case XmlNodeType.Text:
                        return Text;
                    case XmlNodeType.EndElement:
                        return "</" + Name + ">";
                    default:
                        return Name;
                }
            }
        }

        private readonly XmlReader _xml;
        private int _attrPos;
        /// <summary>
        /// Both start as None; the constructor's Move loads the first node into _next and leaves
        /// _current as None.
        /// </summary>
        private State _current = new State { Type = XmlNodeType.None };
        private State _next = new State { Type = XmlNodeType.None };
        
        public XmlScanner(Stream source)
        {
            _xml = XmlReader.Create(source);
            Move();
        }

        public XmlScanner(TextReader source)
        {
            _xml = XmlReader.Create(source);
            Move();
        }

        private State Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Reports EndElement while the current node is an empty element, because the next Move
        /// will turn that node into its end tag instead of reading.
        /// </summary>
        private XmlNodeType NextType
        {
            get
            {
                // Special case for empty elements
                if (_current.Type == XmlNodeType.Element && _current.IsEmptyElement)
                {
                    return XmlNodeType.EndElement;
                }

                return _next.Type;
            }
        }

        /// <summary>
        /// Advances one node: _next moves into _current, and the reader is read forward to the next
        /// element, text or end tag. If the current node is an empty element, Move instead relabels
        /// it EndElement in place, keeping its name so EndTag matches, and leaves _next untouched.
        /// The attribute position resets on every move.
        /// </summary>
        private void Move()
        {
            _attrPos = 0;

            // Special case for empty elements
            if (_current.Type == XmlNodeType.Element && _current.IsEmptyElement)
            {
                _current.Type = XmlNodeType.EndElement;
                return;
            }

            _current = _next;

            while (_xml.Read())
            {
                switch (_xml.NodeType)
                {
                    case XmlNodeType.Element:
                        _next = new State { Type = _xml.NodeType, Name = _xml.Name };
                        _next.IsEmptyElement = _xml.IsEmptyElement;
                        
                        List<Attribute> attributes = new List<Attribute>();
                        // Attributes are copied into the snapshot now, because the reader moves on
                        // before callers ask for them.
                        if (_xml.MoveToFirstAttribute())
                        {
                            attributes.Add(new Attribute(_xml.Name, _xml.Value));
                            while (_xml.MoveToNextAttribute())
                            {
                                attributes.Add(new Attribute(_xml.Name, _xml.Value));
                            }
                        }

                        _next.Attributes = attributes;
                        return;

                    case XmlNodeType.Text:
                        _next = new State { Type = _xml.NodeType, Text = _xml.Value };
                        return;

                    case XmlNodeType.EndElement:
                        _next = new State { Type = _xml.NodeType, Name = _xml.Name };
                        return;
                }
            }

            // At end of input _next becomes None, so StartTag returns null and Characters returns
            // "".
            _next = new State { Type = XmlNodeType.None }; // end of stream!
        }

        /// <summary>
        /// Consumes the next node only if it is a start tag; otherwise nothing moves and null is
        /// returned.
        /// </summary>
        public string StartTag()
        {
            if (NextType == XmlNodeType.Element)
            {
                Move();
                return Current.Name;
            }
            return null;
        }

        /// <summary>
        /// Concatenates consecutive text nodes; if the next node is not text, it returns "" without
        /// moving.
        /// </summary>
        public string Characters()
        {
            StringBuilder text = new StringBuilder();
            while (NextType == XmlNodeType.Text)
            {
                Move();
                text.Append(Current.Text);
            }
            return text.ToString();
        }

        /// <summary>
        /// Always consumes one node and then checks it; a mismatch throws FormatException, leaving
        /// the scanner past the offending node.
        /// </summary>
        public void EndTag(string name)
        {
            Move();
            if (Current.Type != XmlNodeType.EndElement || !Current.Name.Equals(name))
            {
                throw new FormatException("Expected </" + name + ">, found " + _current);
            }
        }

        /// <summary>
        /// Returns the current element's attributes one per call in document order, then null. This
        /// only works right after StartTag, since any Move resets the position.
        /// </summary>
        public Attribute Attribute()
        {
            if (Current.Type == XmlNodeType.Element && _attrPos < Current.Attributes.Count)
            {
                return Current.Attributes[_attrPos++];
            }
            return null;
        }
    }
}
