using System;

namespace Valnovo.ESales.Connector {
    /**
    * Thrown by the {@link Panel.retrieveContent methods} and by {@link PanelContent.result()} in case
    * the panel couldn't be evaluated because it either (1) caused a error in the eSales engine (2) was
    * suspended because of temporary circumstances.
    */
    public class PanelException : System.Exception {
        /// <summary>
        /// Only code in this assembly can raise this exception; the message is the panel's error
        /// text.
        /// </summary>
        internal PanelException(string message) : base(message) {
        }
    }
}
