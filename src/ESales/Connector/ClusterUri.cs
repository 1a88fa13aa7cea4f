using System;
using System.Collections.Generic;
using System.Linq;
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector
{
    internal class ClusterUri
    {
        /// <summary>
        /// Query keys in this set are dropped by ParseQuery and never reach the settings.
        /// </summary>
        private static readonly HashSet<string> IgnoredParameters = new HashSet<string> { "security" };

        internal ClusterUri(string user, string password, IEnumerable<Server> servers, string path, ConnectorSettings connectorSettings)
        {
            this.User = user;
            this.Password = password;
            this.Servers = servers;
            this.Path = path;
            ConnectorSettings = connectorSettings;
        }

        public static ClusterUri Parse(string uri, ConnectorSettings defaultSettings)
        {
            if (uri == null) throw new ArgumentNullException("uri");
            var rest = ParseScheme(uri);
            string password;
            var user = ParseUserInfo(ref rest, out password);
            IEnumerable<Server> servers = ParseServers(ref rest, ref user, ref password);
            string path = ParsePath(ref rest);
            Dictionary<string, string> parameters = ParseQuery(rest);
            // A bare "/" after the servers names no path, so the default path applies.
            return new ClusterUri(user, password, servers, string.IsNullOrEmpty(path) || path == "/" ? null : path, defaultSettings.UpdateStrict(parameters));
        }

        public string User { get; private set; }
        public string Password { get; private set; }
        public IEnumerable<Server> Servers { get; private set; }
        public string Path { get; private set; }

        public CompressionMode CompressionMode
        {
            get => ConnectorSettings.Compression;
        }

        public Timeouts Timeouts
        {
            get => ConnectorSettings.Timeouts;
        }

        public bool IgnoreCertificates
        {
            get => ConnectorSettings.IgnoreCertificates;
        }

        public ConnectorSettings ConnectorSettings { get; }


        internal class Server
        {
            public Server(string host, int? port)
            {
                Host = host;
                Port = port;
            }

            public string Host { get; private set; }
            public int? Port { get; private set; }

            private bool Equals(Server other)
            {
                return string.Equals(Host, other.Host) && Port == other.Port;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                return obj.GetType() == GetType() && Equals((Server) obj);
            }

            /// <summary>
            /// Equal servers give equal hashes. A null Port hashes to 0, and unchecked lets the
            /// multiply wrap instead of throwing.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    return ((Host != null ? Host.GetHashCode() : 0)*397) ^ Port.GetHashCode();
                }
            }
        }

        /// <summary>
        /// Receives null or text starting with '/' or '?'. A leading '?' yields an empty path,
        /// which Parse turns into null.
        /// </summary>
        private static string ParsePath(ref string rest)
        {
            // Everything before '?' is the path, with its leading '/'; the text after it is left in
            // "rest" for ParseQuery.
            return string.IsNullOrEmpty(rest) ? null : UrlDecode(ToPairLeft(rest, out rest, "?"));
        }

        /// <summary>
        /// Each '&amp;' piece splits at its first '=', and a piece without '=' gets a null value.
        /// ToDictionary throws ArgumentException on a repeated key, which is reported as
        /// UriFormatException, so "a=1&amp;a=2" is rejected.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string rest)
        {
            if (string.IsNullOrEmpty(rest))
            {
                return new Dictionary<string, string>();
            }
            try
            {
                return rest.Split(new[] { "&" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(q => ToPair(q, "="))
                    .Where(q => !IgnoredParameters.Any(ip => ip == q.Key))
                    .ToDictionary(q => q.Key, q => q.Value);
            }
            catch (ArgumentException)
            {
                throw new UriFormatException("Parameters may only be specified once.");
            }
        }

        /// <summary>
        /// Splits at the first '@', so an '@' inside the credentials must be percent-encoded. With
        /// no '@', the whole text stays in rest and both outputs are null. "bob@h" gives user bob
        /// and a null password.
        /// </summary>
        private static string ParseUserInfo(ref string rest, out string password)
        {
            var userInfo = ToPairRight(rest, out rest, "@");

            if (!string.IsNullOrEmpty(userInfo))
            {
                string userName = ToPairLeft(userInfo, out password, ":");
                password = UrlDecode(password);
                return UrlDecode(userName);
            }
            password = null;
            return null;
        }

        /// <summary>
        /// Without "://", the whole trimmed uri is returned unchanged. Any scheme other than esales
        /// throws.
        /// </summary>
        private static string ParseScheme(string uri)
        {
            string rest;
            var scheme = ToPairRight(uri, out rest, "://");
            if (!string.IsNullOrEmpty(scheme) && scheme != "esales")
            {
                throw new UriFormatException("Unsupported scheme: " + scheme);
            }
            return rest;
        }

        private static IEnumerable<Server> ParseServers(ref string rest, ref string user, ref string password)
        {
            // The server list ends at the first '/' or '?', which stays in "rest" for ParsePath.
            // Empty entries from stray ';' are removed.
            int end = rest.IndexOfAny(new[] { '/', '?' });
            var hostsAndPorts = (end < 0 ? rest : rest.Substring(0, end)).Trim().Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            rest = end < 0 ? null : rest.Substring(end);
            // Each entry splits at its first ':', so "h:9000" becomes (h, "9000") and "h" becomes
            // (h, null).
            var pairs = hostsAndPorts.Select(s => ToPair(s, ":")).ToArray();
            var serverPairs = CheckForUserInfoAsServer(pairs, ref user, ref password);
            // ToArray runs the lazy ToServers here, so its format errors surface inside Parse.
            return ToServers(serverPairs).ToArray();
        }

        private static KeyValuePair<string, string>[] CheckForUserInfoAsServer(KeyValuePair<string, string>[] hostsAndPorts, ref string user, ref string password)
        {
            if (string.IsNullOrEmpty(user) && hostsAndPorts.Length == 1)
            {
                int port;
                KeyValuePair<string, string> hostAndPort = hostsAndPorts.First();
                var rightHand = hostAndPort.Value;
                if (!string.IsNullOrEmpty(rightHand) && !int.TryParse(rightHand, out port))
                {
                    user = hostAndPort.Key;
                    password = rightHand;
                    hostsAndPorts = new KeyValuePair<string, string>[0];
                }
            }
            return hostsAndPorts;
        }

        /// <summary>
        /// An entry needs a host or a port. "h:" gives (h, null), ":9000" gives an empty host with
        /// port 9000, and ":" throws.
        /// </summary>
        private static IEnumerable<Server> ToServers(IEnumerable<KeyValuePair<string, string>> hostAndPorts)
        {
            foreach (var hostAndPort in hostAndPorts)
            {
                if (string.IsNullOrEmpty(hostAndPort.Value))
                {
                    if (string.IsNullOrEmpty(hostAndPort.Key))
                    {
                        throw new UriFormatException("Either host or port is required.");
                    }
                    yield return new Server(hostAndPort.Key, null);
                    continue;
                }
                int port;
                if (!int.TryParse(hostAndPort.Value, out port))
                {
                    throw new UriFormatException("Port must be an integer.");
                }
                yield return new Server(hostAndPort.Key, port);
            }
        }

        private static KeyValuePair<string, string> ToPair(string q, string separator)
        {
            string value;
            return new KeyValuePair<string, string>(ToPairLeft(q, out value, separator), value);
        }

        /// <summary>
        /// Splits at the first separator and trims both halves. With no separator, the trimmed
        /// source is the left side and right is null. ToPairRight differs only in that case: it
        /// returns null, with the whole source as right.
        /// </summary>
        private static string ToPairLeft(string source, out string right, params string[] endPatterns)
        {
            var pair = source.Split(endPatterns.ToArray(), /* lastPartIsRest= */ 2, StringSplitOptions.None);
            if (pair.Length == 2)
            {
                right = pair[1].Trim();
                return pair[0].Trim();
            }
            right = null;
            return source.Trim();
        }

        private static string ToPairRight(string source, out string right, params string[] endPatterns)
        {
            var pair = source.Split(endPatterns.ToArray(), /* lastPartIsRest= */ 2, StringSplitOptions.None);
            if (pair.Length == 2)
            {
                right = pair[1].Trim();
                return pair[0].Trim();
            }
            right = source.Trim();
            return null;
        }

        /// <summary>
        /// Null and empty input are returned unchanged. Uri.UnescapeDataString decodes %XX
        /// sequences but leaves '+' as is.
        /// </summary>
        internal static string UrlDecode(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                return Uri.UnescapeDataString(s);
            }
            return s;
        }
    }
}
