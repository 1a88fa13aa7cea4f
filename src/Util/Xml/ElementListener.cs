/*
 * Callbacks for XML elements, each given a Path: Start with the attributes, Content with the text,
 * and End. ListenTo and ListenedTo pair a Path with a listener.
 */
using System.Collections.Generic;

namespace Valnovo.Util.Xml
{
    public interface ElementListener
    {
        ElementListener ListenTo(Path path);
        void Start(Path path, Dictionary<string, Attribute> attributes);
        void Content(Path path, string s);
        void End(Path path);
        void ListenedTo(Path path, ElementListener listener);
    }
}
