/*
 * Plain endpoint record of SSL flag, host and port, writable only inside this assembly.
 */
namespace Valnovo.ESales.Connector
{
    public class InstanceUrl
    {
        public bool Ssl { get; internal set; }
        public string Host { get; internal set; }
        public int Port { get; internal set; }

        public const int DefaultPort = 35370;
    }
}
