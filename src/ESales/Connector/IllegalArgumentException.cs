using System;

namespace Valnovo.ESales.Connector {
/// <summary>
/// This class is deprecated, use Valnovo.Util.Java.IllegalArgumentException instead.
/// </summary>
[Obsolete("This class is obsolete, please use Valnovo.Util.Java.IllegalArgumentException instead.")]
public class IllegalArgumentException : Exception {

	internal IllegalArgumentException(string message) : base(message) {
	}
}
}
