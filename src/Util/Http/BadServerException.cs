namespace Valnovo.Util.Http
{
    /// <summary>
    /// A 5xx answer; the message starts with the status, for example "503 Service Unavailable".
    /// </summary>
    public class BadServerException : RequestFailedException
    {
        internal BadServerException(string msg, string body)
            : base(msg, body)
        {
        }
    }
}
