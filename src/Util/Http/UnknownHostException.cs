/*
 * Internal exception type that carries only a message.
 */
using System;

namespace Valnovo.Util.Http
{
    internal class UnknownHostException : Exception
    {
        internal UnknownHostException(string message) : base(message)
        {
        }
    }
}
