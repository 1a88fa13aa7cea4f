using System;

namespace Valnovo.ESales.Connector
{
    /// <summary>Parses a ClusterUrl from a string.</summary>
    [Obsolete("Use ClusterUri instead.")]
    public class UrlParser
    {
        private const int DefaultHttpPort = 80;
        private const int DefaultHttpsPort = 443;
        private const int DefaultEsalesPort = 35370;

        private const string ProtocolSeparator = "://";

        private const string PasswordOption = "password";
        private const string UserOption = "user";
        private const string NotificationTimeoutOption = "notification_timeout";
        private const string ExportTimeoutOption = "export_timeout";
        private const string ImportTimeoutOption = "import_timeout";
        private const string QueryTimeoutOption = "query_timeout";
        private const string ConnectionTimeoutOption = "connection_timeout";

        /// <summary>Parses the url.</summary>
        public static ClusterUrl ParseUrl(string url, bool useProxy)
        {
            var clusterUrl = new ClusterUrl();
            // The calls are nested, so each step starts at the position the previous step
            // returned. The order protocol, then host, then query must be kept.
            ParseQueryOptions(ParseConnectionDetails(CheckProtocol(0, url, clusterUrl), url, useProxy, clusterUrl), url, clusterUrl);
            return clusterUrl;
        }

        private static int CheckProtocol(int pos, string url, InstanceUrl result)
        {
            // Optional protocol
            int protocolEndIndex = url.IndexOf(ProtocolSeparator);
            if (protocolEndIndex != -1)
            {
                string parsedProtocol = url.Substring(pos, protocolEndIndex);
                if (!(parsedProtocol.Equals("http") || parsedProtocol.Equals("https")))
                {
                    throw new Util.Java.IllegalArgumentException(url + " is not a valid cluster url, invalid protocol. Only http and https is currently supported.");
                }
                result.Ssl = parsedProtocol.Equals("https");
                pos = protocolEndIndex + ProtocolSeparator.Length;
            }
            return pos;
        }

        private static int ParseConnectionDetails(int pos, string url, bool useProxy, InstanceUrl result)
        {
            // End of host
            int hostEndIndex = url.IndexOf('/', pos);
            if (hostEndIndex == -1)
            {
                hostEndIndex = url.Length;
            }
            // The host part ends at whichever comes first, the first '/' or the first '?' after
            // the host start, or else at the end of the string. For "h:1?q=1" it ends at the '?'
            // at index 3.
            int queryIndex = url.IndexOf('?', pos);
            if (queryIndex != -1 && queryIndex < hostEndIndex)
            {
                hostEndIndex = queryIndex;
            }

            // Optional port
            int portIndex = url.IndexOf(':', pos, hostEndIndex - pos);
            if (portIndex == -1)
            {
                // Without a port, DefaultPort picks 443 or 80 when a proxy is used, and 35370
                // otherwise.
                result.Port = DefaultPort(result.Ssl, useProxy);
                result.Host = url.Substring(pos, hostEndIndex - pos);
            }
            else
            {
                int port;
                // For "host:8080/x" the port text is "8080" and the host is "host". An empty port,
                // as in "host:", fails TryParse and throws.
                string portToParse = url.Substring(portIndex + 1, hostEndIndex - (portIndex + 1));
                if (!int.TryParse(portToParse, out port))
                {
                    throw new Util.Java.IllegalArgumentException("Illegal port number specification, not a number: " + portToParse);
                }
                if (port < 1 || port > 65535)
                {
                    throw new Util.Java.IllegalArgumentException("Illegal port number specification, out of range: " + portToParse);
                }
                result.Host = url.Substring(pos, portIndex - pos);
                result.Port = port;
            }
            return hostEndIndex;
        }

        private static void ParseQueryOptions(int pos, string url, ClusterUrl result)
        {
            int queryIndex = url.IndexOf('?', pos);
            if (queryIndex == -1)
            {
                return;
            }
            // Skips past the '?'. A bare trailing '?' leaves every option at its default.
            queryIndex = queryIndex + 1;
            if (queryIndex == url.Length)
            {
                return;
            }
            string query = url.Substring(queryIndex);

            // Items without '=' and unknown keys are ignored. Keys are trimmed, so " user =x"
            // still matches. A repeated key is applied again, so the last one wins.
            var queryItems = query.Split('&');
            foreach (string queryItem in queryItems)
            {
                int index = queryItem.IndexOf('=');
                if (index != -1)
                {
                    string key = queryItem.Substring(0, index).Trim();
                    string value = queryItem.Substring(index + 1).Trim();
                    switch (key)
                    {
                        case QueryTimeoutOption:
                            result.QueryTimeout = ParseTimeout(value);
                            break;
                        case ImportTimeoutOption:
                            result.ImportTimeout = ParseTimeout(value);
                            break;
                        case ExportTimeoutOption:
                            result.ExportTimeout = ParseTimeout(value);
                            break;
                        case ConnectionTimeoutOption:
                            result.ConnectionTimeout = ParseTimeout(value);
                            break;
                        case NotificationTimeoutOption:
                            result.NotificationTimeout = ParseTimeout(value);
                            break;
                        case UserOption:
                            // User gets the same trimmed text as value. Password is taken from the
                            // raw item, so any spaces around it are kept.
                            result.User = queryItem.Substring(index + 1).Trim();
                            break;
                        case PasswordOption:
                            result.Password = queryItem.Substring(index + 1);
                            break;
                    }
                }
            }
        }

        private static int ParseTimeout(string timeout)
        {
            int result;
            // Any int is accepted, including zero and negative numbers, because no range check is
            // made here.
            if (!int.TryParse(timeout, out result))
            {
                throw new Util.Java.IllegalArgumentException("Invalid timeout setting, not a number: " + timeout);
            }
            return result;
        }

        public static int DefaultPort(bool ssl, bool useProxy)
        {
            // For example, ssl true with useProxy true gives 443, ssl false with useProxy true
            // gives 80, and useProxy false gives 35370 whatever ssl is.
            return useProxy ? (ssl ? DefaultHttpsPort : DefaultHttpPort) : DefaultEsalesPort;
        }

        /// <summary>
        /// Holds the parsed connection details plus per-operation timeouts and credentials. Parsing
        /// fills the values through internal setters.
        /// </summary>
        public class ClusterUrl : InstanceUrl
        {
            public const int DefaultQueryTimeout = 3000;
            public const int DefaultExportTimeout = 60000;
            /// <summary>
            /// Evaluates to 86,400,000, far above the other defaults.
            /// </summary>
            public const int DefaultImportTimeout = 24 * 60 * 60 * 1000;
            public const int DefaultNotificationTimeout = 3000;
            public const int DefaultConnectionTimeout = 2000;

            /// <summary>
            /// Fields start at the defaults, so an option absent from the query leaves its default
            /// in place.
            /// </summary>
            private int _queryTimeout = DefaultQueryTimeout;
            private int _exportTimeout = DefaultExportTimeout;
            private int _importTimeout = DefaultImportTimeout;
            private int _connectionTimeout = DefaultConnectionTimeout;
            private int _notificationTimeout = DefaultNotificationTimeout;

            public int QueryTimeout
            {
                get { return _queryTimeout; }
                internal set { _queryTimeout = value; }
            }

            public int ExportTimeout
            {
                get { return _exportTimeout; }
                internal set { _exportTimeout = value; }
            }

            public int ImportTimeout
            {
                get { return _importTimeout; }
                internal set { _importTimeout = value; }
            }

            public int ConnectionTimeout
            {
                get { return _connectionTimeout; }
                internal set { _connectionTimeout = value; }
            }

            public int NotificationTimeout
            {
                get { return _notificationTimeout; }
                internal set { _notificationTimeout = value; }
            }

            public string User { get; internal set; }

            public string Password { get; internal set; }
        }
    }
}
