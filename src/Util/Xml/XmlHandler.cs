/*
 * Drives a push parse: it reads an XmlReader node by node, keeps the current Path and a stack of
 * listeners, and forwards start, text and end events to whichever listener is on top. On each
 * start tag, the current top chooses the child listener through ListenTo. On each end tag, that
 * child is popped, told End, and handed back to its parent through ListenedTo. The listener passed
 * to the constructor sits at the bottom and is not popped by well-formed input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
namespace Valnovo.Util.Xml {
	class XmlHandler {

        private readonly XmlReader _xr;
        private Path _path = null;
		private readonly Stack<ElementListener> _listeners = new Stack<ElementListener>();

        public XmlHandler(XmlReader xr, ElementListener listener) {
            _xr = xr;
            
            _listeners.Push(listener);
		}

        public void Parse()
        {
            while (_xr.Read())
            {
                switch (_xr.NodeType)
                {
                    case XmlNodeType.Element:
                        StartElement();
                        // Empty elements produce no EndElement node from the reader, so their end
                        // is raised here, right after the start.
                        if (_xr.IsEmptyElement)
                            EndElement();
                        break;
                    case XmlNodeType.EndElement:
                        EndElement();    
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                        Characters();
                        break;
                }
            }
        }

        private void StartElement()
        {
			// Paths use local names, so namespace prefixes never appear in them.
			_path = new Path(_path, _xr.LocalName);

			ElementListener child = _listeners.Peek().ListenTo(_path);

			_listeners.Push(child);

            child.Start(_path, GetAttributes());
		}

        /// <summary>
        /// Attribute keys and names use the qualified name, unlike the path.
        /// </summary>
        private Dictionary<string, Attribute> GetAttributes()
        {
            var attributes = new Dictionary<string, Attribute>();
            
            while (_xr.MoveToNextAttribute())
            {
				attributes.Add(_xr.Name, new Attribute(_xr.Name, _xr.Value));
            }

            // Returns the reader to the element, so the IsEmptyElement test in Parse reads the
            // element rather than its last attribute.
            _xr.MoveToElement();

            return attributes;
        }
        private void Characters() {
            ElementListener current = _listeners.Peek();
            current.Content(_path, _xr.Value);

		}

        private void EndElement() {
            ElementListener current = _listeners.Pop();

			current.End(_path);
            // The parent learns about the finished child only after End has run on it.
            _listeners.Peek().ListenedTo(_path, current);

			_path = _path.Parent;
		}
    }
}
