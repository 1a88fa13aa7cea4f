/*
 * Exception that XmlScanner throws when the next node is not the expected end tag.
 */
namespace Valnovo.Util.Xml
{
    public class FormatException : System.Exception
    {
        public FormatException(string message) : base(message)
        {
        }
    }
}
