/*
 * Exception with only a message and an internal constructor; LRU throws it when its list and
 * dictionary disagree.
 */
using System;

namespace Valnovo.Util.Java
{
    public class IllegalStateException : Exception
    {
        internal IllegalStateException(string message) : base(message)
        {
        }
    }
}
