/*
 * Exception type whose constructors are internal, so only this assembly raises it, optionally
 * wrapping an underlying cause exception.
 */
using System;

namespace Valnovo.ESales.Connector
{
    public class FetchClusterException : Exception
    {
        internal FetchClusterException(string message) : base(message)
        {
        }

        internal FetchClusterException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
