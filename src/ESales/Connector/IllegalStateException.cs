using System;

namespace Valnovo.ESales.Connector {
/// <summary>
/// This class is deprecated, use Valnovo.Util.Java.IllegalStateException instead.
/// </summary>
[Obsolete("This class is obsolete, please use Valnovo.Util.Java.IllegalStateException instead.")]
public class IllegalStateException : Exception {

	internal IllegalStateException(string message) : base(message) {
	}

}
}
