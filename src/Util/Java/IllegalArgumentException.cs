/*
 * Public exception carrying only a message; CultureConversion throws it for unusable cultures.
 */
using System;

namespace Valnovo.Util.Java
{
    public class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }
}
