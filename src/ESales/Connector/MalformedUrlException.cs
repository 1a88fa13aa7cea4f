using System;

namespace Valnovo.ESales.Connector {
    /**
    * Thrown when adding a serer using {@link Connector.addServer}, 
    * when the url given is considered to be malformed.
    */
    public class MalformedUrlException : System.Exception {

        /// <summary>
        /// Only code in this assembly can raise this exception.
        /// </summary>
        internal MalformedUrlException(string message) : base(message) {
        }
    }
}
