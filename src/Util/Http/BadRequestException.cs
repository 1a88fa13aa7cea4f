namespace Valnovo.Util.Http
{
    /// <summary>
    /// A 4xx answer: the server is up, but refused the request as it was sent.
    /// </summary>
    public class BadRequestException : RequestFailedException
    {
        internal BadRequestException(string msg)
            : this(msg, null)
        {
        }

        internal BadRequestException(string msg, string body)
            : base(msg, body)
        {
        }
    }
}
