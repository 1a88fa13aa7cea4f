/*
 * Base for listeners that only route elements: Start, Content and End do nothing, leaving
 * subclasses to pick a listener per path in ListenTo and react in ListenedTo.
 */
namespace Valnovo.Util.Xml
{
    public abstract class AbstractBranchListener : ElementListener
    {
        public abstract ElementListener ListenTo(Path path);
        public abstract void ListenedTo(Path path, ElementListener listener);

        public void Start(Path path, System.Collections.Generic.Dictionary<string, Attribute> attributes)
        {
        }

        public void Content(Path path, string s)
        {
        }

        public void End(Path path)
        {
        }
    }
}
