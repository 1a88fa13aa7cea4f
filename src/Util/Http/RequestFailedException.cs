/*
 * Signals a failed request and keeps the response body, if any, alongside the message. Message
 * adds details parsed from the body by EsalesError after a dash, while ToString appends the raw
 * body.
 */
using System;

using Valnovo.ESales.Connector;

namespace Valnovo.Util.Http
{
    public class RequestFailedException : ApplicationException
    {
        private readonly string _body;

        internal RequestFailedException(string msg)
            : this(msg, null)
        {
        }

        internal RequestFailedException(string msg, string body)
            : base(msg)
        {
            _body = body;
        }

        public string ResponseBody()
        {
            return _body;
        }

        public override string Message
        {
            get
            {
                string m = base.Message;
                // Parsing runs on every read of Message, using whatever body was given. A null or
                // empty result leaves the base message unchanged.
                string details = EsalesError.Parse(_body);
                if(!string.IsNullOrEmpty(details))
                {
                    m = m + " - " + details;
                }
                return m;
            }
        }

        public override string ToString()
        {
            return base.ToString() + (_body == null ? "" : " " + _body);
        }
    }
}
