/*
 * Mutable in-memory element tree in which each node has a name, optional attributes, either child
 * nodes or text, and a back link to its parent. Parse builds a tree by recursive descent over an
 * XmlScanner, and ToString and WriteTo serialize it through this namespace's XmlWriter. AddChild
 * and RemoveChild keep the parent links consistent. Null collections mean none, and the getters
 * hand out a fresh empty collection in that case.
 */
using System.Collections.Generic;
using System.Text;

namespace Valnovo.Util.Xml
{
    public class XmlTree
    {
        public static XmlTree Create(string name)
        {
            // Creates a detached node with no attributes, children or text.
            return new XmlTree(name, null, null, null);
        }

        /// <summary>
        /// Returns null when the next node is not a start tag, which ends the caller's child loop.
        /// After the start tag, attributes must be read before anything moves the scanner. An
        /// element holds either child elements or text. For &lt;a&gt;x&lt;b/&gt;&lt;/a&gt;, the
        /// text is read and then EndTag finds &lt;b&gt; and throws FormatException; text after
        /// children fails the same way.
        /// </summary>
        public static XmlTree Parse(XmlScanner scanner)
        {
            string name = scanner.StartTag();
            if (name != null)
            {
                Dictionary<string, string> attributes = ParseAttributes(scanner);

                string text = null;
                List<XmlTree> children = null;
                XmlTree child = Parse(scanner);
                if (child != null)
                {
                    while (child != null)
                    {
                        if (children == null)
                        {
                            children = new List<XmlTree>();
                        }
                        children.Add(child);

                        child = Parse(scanner);
                    }
                }
                else
                {
                    // A leaf with no text gets "" here, because Characters returns an empty string
                    // rather than null.
                    text = scanner.Characters();
                }
                scanner.EndTag(name);

                // Children are parsed before their parent exists, so their parent links are filled
                // in afterwards.
                XmlTree parent = new XmlTree(name, attributes, children, text);
                if (children != null)
                {
                    for (int i = 0; i < children.Count; i++)
                    {
                        children[i]._parent = parent;

                    }
                }
                return parent;
            }
            return null;
        }

        /// <summary>
        /// Returns null when there are no attributes, so such nodes keep _attributes null.
        /// </summary>
        private static Dictionary<string, string> ParseAttributes(XmlScanner scanner)
        {
            Attribute attribute = scanner.Attribute();
            if (attribute != null)
            {
                Dictionary<string, string> attributes = new Dictionary<string, string>();

                while (attribute != null)
                {
                    attributes.Add(attribute.Name, attribute.Value);
                    attribute = scanner.Attribute();
                }

                return attributes;
            }
            return null;
        }

        private XmlTree _parent;

        private string _name;

        private Dictionary<string, string> _attributes;

        private List<XmlTree> _children;

        private string _text;

        private XmlTree(string name, Dictionary<string, string> attributes, List<XmlTree> children, string text)
        {
            _name = name;
            _attributes = attributes;
            _children = children;
            _text = text;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Path Path
        {
            // Rebuilt by name from the parent chain on every call.
            get { return new Path(_parent!=null ? _parent.Path : null, _name); }
        }

        public List<XmlTree> Children
        {
            // When there are no children, this is a new empty list each time, so adding to it adds
            // no children; use AddChild instead.
            get { return _children == null ? new List<XmlTree>() : _children; }
        }
        
        /// <summary>
        /// A child that already has a parent is refused, so through AddChild a node sits in at most
        /// one tree. Adding a child to a node that had text makes WriteTo write the children
        /// instead of the text.
        /// </summary>
        public void AddChild(XmlTree child)
        {
            if (child._parent != null)
            {
                throw new System.ArgumentException("child must be an orphan");
            }
            if (_children == null)
            {
                _children = new List<XmlTree>();
            }
            _children.Add(child);
            child._parent = this;
        }

        /// <summary>
        /// Throws ArgumentException when there are no children at all; an index out of range throws
        /// from the list. The removed node becomes an orphan that can be added elsewhere.
        /// </summary>
        public void RemoveChild(int ix)
        {
            if (_children == null)
            {
                throw new System.ArgumentException("ix = " + ix);
            }
            XmlTree tree = _children[ix];
            _children.RemoveAt(ix);
            tree._parent = null;
        }

        public XmlTree FirstChild(string name)
        {
            int childIndex = IndexOfChild(name, 0);
            return childIndex == -1 ? null : _children[childIndex];
        }

        public int IndexOfChild(string name)
        {
            return IndexOfChild(name, 0);
        }

        /// <summary>
        /// Linear search by exact name from start; returns -1 if nothing matches or there are no
        /// children.
        /// </summary>
        public int IndexOfChild(string name, int start)
        {
            if (_children != null)
            {
                for (int i = start; i < _children.Count; i++)
                {
                    if (_children[i].Name.Equals(name))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        public XmlTree Parent
        {
            get { return _parent; }
        }

        public Dictionary<string, string> Attributes
        {
            // Like Children, this hands out a fresh empty dictionary when unset, so writes to it
            // are lost; use SetAttribute instead.
            get { return _attributes == null ? new Dictionary<string, string>() : _attributes; }
        }

        /// <summary>
        /// Only adds: setting a name that already exists throws ArgumentException from the
        /// dictionary.
        /// </summary>
        public void SetAttribute(string name, string value)
        {
            if (_attributes == null)
            {
                _attributes = new Dictionary<string, string>();
            }
            _attributes.Add(name, value);
        }

        public void RemoveAttribute(string name)
        {
            if (_attributes != null)
            {
                _attributes.Remove(name);
            }
        }

        public string Characters
        {
            // Never null when read; "" stands for no text.
            get { return _text == null ? "" : _text; }
            set { _text = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            XmlWriter xw = new XmlWriter(sb);
            WriteTo(xw);
            xw.Flush();
            return sb.ToString();
        }
        
        /// <summary>
        /// Writes the start tag with attributes in dictionary order, then either the children
        /// recursively or the escaped text, then the end tag. A node whose child list exists but is
        /// empty, such as after removing its last child, writes no text.
        /// </summary>
        public void WriteTo(XmlWriter xw)
        {
            List<Attribute> attributes = new List<Attribute>();
            if (_attributes != null)
            {
                foreach (string key in _attributes.Keys)
                {
                    attributes.Add(new Attribute(key, _attributes[key]));
                }
            }
            
            xw.AppendStartTag(_name, attributes);
            
            if (_children != null)
            {
                foreach (XmlTree child in _children)
                {
                    child.WriteTo(xw);
                }
            }
            else
            {
                xw.AppendCData(Characters);
            }
            
            xw.AppendEndTag(_name);
        }
    }
}
