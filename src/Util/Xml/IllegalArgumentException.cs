/*
 * Message-only exception, marked obsolete; Path.Parse throws it for malformed paths.
 */
using System;
namespace Valnovo.Util.Xml
{
	[Obsolete("This class is obsolete, please use Valnovo.Util.Java.IllegalArgumentException instead.")]
    public class IllegalArgumentException : Exception
	{
		public IllegalArgumentException(string message) : base(message)
		{
		}
	}
}
