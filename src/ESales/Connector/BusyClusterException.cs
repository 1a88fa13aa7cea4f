using System;
using System.IO;

namespace Valnovo.ESales.Connector
{
    public class BusyClusterException : IOException
    {
        public BusyClusterException(String message)
            : base(message)
        {
        }
    }
}
