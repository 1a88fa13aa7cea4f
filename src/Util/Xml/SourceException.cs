/*
 * Plain exception type carrying only a message.
 */
using System;
namespace Valnovo.Util.Xml
{
	public class SourceException : Exception
	{
		public SourceException(string message) : base(message)
		{
		}
	}
}
