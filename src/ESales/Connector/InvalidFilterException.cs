/*
 * Exception thrown by FilterBuilder when operands, attributes or values are missing or invalid.
 */
using System;

namespace Valnovo.ESales.Connector
{
    public class InvalidFilterException : Exception
    {
        internal InvalidFilterException(string message) : base(message)
        {
        }
    }
}
