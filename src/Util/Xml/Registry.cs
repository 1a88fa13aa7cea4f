/*
 * Routes elements to listeners registered under exact paths. Unregistered paths return the
 * registry itself, so descent continues and deeper registered paths are still found. Once matched,
 * a registered listener takes over its whole subtree, because XmlHandler asks the current top
 * listener for each child.
 */
using Valnovo.Util.Xml;
using System.Collections.Generic;

namespace Valnovo.Util.Xml
{
    public class Registry : AbstractBranchListener
    {
        private readonly Dictionary<Path, ElementListener> _listeners = new Dictionary<Path, ElementListener>();

        /// <summary>
        /// Paths are written slash-separated as in "a/b"; registering the same path twice throws
        /// from Dictionary.Add.
        /// </summary>
        public void Register(string path, ElementListener listener)
        {
            _listeners.Add(Path.Parse(path), listener);
        }

        public override ElementListener ListenTo(Path path)
        {
            ElementListener listener;
            if (!_listeners.TryGetValue(path, out listener))
            {
                return this;
            }
            return listener;
        }

        public override void ListenedTo(Path path, ElementListener listener)
        {
        }

        public override string ToString()
        {
            return _listeners.ToString();
        }
    }
}
