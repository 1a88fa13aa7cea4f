/*
 * Exception type with an internal constructor, so only this assembly raises it.
 */
using System;

namespace Valnovo.ESales.Connector
{
    public class InvalidResultException : Exception
    {
        internal InvalidResultException(string message) : base(message)
        {
        }
    }
}
