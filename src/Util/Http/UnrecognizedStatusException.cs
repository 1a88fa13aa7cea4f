/*
 * A RequestFailedException subtype, so it shares the stored response body and the message details
 * parsed from it.
 */
namespace Valnovo.Util.Http
{
    public class UnrecognizedStatusException : RequestFailedException
    {
        internal UnrecognizedStatusException(string msg)
            : this(msg, null)
        {
        }

        internal UnrecognizedStatusException(string msg, string body)
            : base(msg, body)
        {
        }
    }
}
