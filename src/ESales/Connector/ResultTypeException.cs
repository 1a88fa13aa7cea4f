using System;

namespace Valnovo.ESales.Connector
{

    /// <summary>Thrown by Result when trying to interpret an unexpected result type.</summary>
    public class ResultTypeException : Exception
    {
        /// <summary>
        /// The type name is put into the message as given, with no quoting.
        /// </summary>
        internal ResultTypeException(string type) : base("The result can not be retrieved as :" + type + ".") 
        {
        }
    }
}
