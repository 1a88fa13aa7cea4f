/*
 * Collects the inner content of each element at one exact path into a list. For paths equal to
 * _path it hands out a single shared ContentListener, which restarts on each item, and when that
 * item ends its text is appended. Every other path keeps routing to this listener, so it still
 * sees deeper elements.
 */
using System.Collections.Generic;
using System;

namespace Valnovo.Util.Xml
{
    public class ListListener : AbstractBranchListener
    {
        private readonly IList<string> _list;
        private readonly Path _path;
        private readonly ContentListener _itemListener = new ContentListener();

        public System.Collections.Generic.IList<string> List
        {
            get { return _list; }
        }

        public ListListener(Path path)
            : this(path, new System.Collections.Generic.List<string>())
        {
        }

        public ListListener(Path path, System.Collections.Generic.IList<string> list)
        {
            _path = path;
            _list = list;
        }

        public override ElementListener ListenTo(Path path)
        {
            if (path.Equals(_path))
            {
                return _itemListener;
            }
            return this;
        }

        public override void ListenedTo(Path path, ElementListener listener)
        {
            if (listener == _itemListener)
            {
                _list.Add(_itemListener.ToString());
            }
        }
    }
}
