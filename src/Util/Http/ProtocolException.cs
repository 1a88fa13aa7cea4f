/*
 * Internal exception type for the HTTP layer that carries only a message.
 */
using System;

namespace Valnovo.Util.Http
{
    internal class ProtocolException : Exception
    {
        public ProtocolException(string message)
            : base(message)
        {
        }
    }
}
