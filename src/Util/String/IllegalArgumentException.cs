/*
 * Message-only exception, marked obsolete, that the string codecs throw for bad configuration or
 * malformed input.
 */
using System;
namespace Valnovo.Util.String
{
	[Obsolete("This class is obsolete, please use Valnovo.Util.Java.IllegalArgumentException instead.")]
    public class IllegalArgumentException : Exception
	{
		public IllegalArgumentException(string message) : base(message)
		{
		}
	}
}
