/*
 * Keeps a server list and a settings string as raw text, compares instances by value, and on Parse
 * turns them into a ClusterConfiguration. Servers are "host:port" entries separated by ';', and
 * defaultPort fills in any entry that has no port. Settings are '&'-separated key=value pairs
 * whose values are URL-decoded.
 */
using System;
using System.Collections.Generic;

namespace Valnovo.ESales.Connector
{
    internal class RawClusterConfiguration
    {
        private string Servers { get;  }
        private string SettingsOverride { get;  }

        public RawClusterConfiguration(string servers, string settingsOverride)
        {
            Servers = servers;
            SettingsOverride = settingsOverride;
        }

        /// <summary>
        /// Two instances are equal when both raw strings match ordinally, which agrees with
        /// GetHashCode, built from the same two fields.
        /// </summary>
        protected bool Equals(RawClusterConfiguration other)
        {
            return string.Equals(Servers, other.Servers) && string.Equals(SettingsOverride, other.SettingsOverride);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((RawClusterConfiguration) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((Servers != null ? Servers.GetHashCode() : 0)*397) ^ (SettingsOverride != null ? SettingsOverride.GetHashCode() : 0);
            }
        }

        public ClusterConfiguration Parse(int defaultPort)
        {
            var servers = ParseServers(defaultPort);
            var settings = ParseSettingsParameters();
            return new ClusterConfiguration(servers, settings);
        }

        /// <summary>
        /// Example with defaultPort 9192: "a:9000;b" gives (a,9000) and (b,9192). Each entry splits
        /// at its first ':', and hosts are not trimmed. A port that int.Parse rejects, such as in
        /// "a:x" or "a:1:2", becomes a UriFormatException naming the entry.
        /// </summary>
        private List<ClusterUri.Server> ParseServers(int defaultPort)
        {
            var servers = new List<ClusterUri.Server>();
            if (Servers.Length == 0)
            {
                return servers;
            }
            foreach (var server in Servers.Split(new[] {';'}))
            {
                var idx = server.IndexOf(':');
                var host = server;
                var port = defaultPort;
                if (idx != -1)
                {
                    host = server.Substring(0, idx);
                    try
                    {
                        port = int.Parse(server.Substring(idx + 1));
                    }
                    catch (Exception)
                    {
                        throw new UriFormatException("Invalid server: " + server);
                    }
                }
                servers.Add(new ClusterUri.Server(host, port));
            }
            return servers;
        }

        private Dictionary<string, string> ParseSettingsParameters()
        {
            var settings = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(SettingsOverride))
            {
                return settings;
            }
            // Each pair splits at its first '=', and only the value is URL-decoded. Pieces without
            // '=' are skipped, and a repeated key keeps its last value, so "a=1&b=x%20y&a=2" gives
            // a=2 and b="x y".
            foreach (var kvp in SettingsOverride.Split(new[] {'&'}))
            {
                var idx = kvp.IndexOf('=');
                if (idx != -1)
                {
                    var key = kvp.Substring(0, idx);
                    var value = ClusterUri.UrlDecode(kvp.Substring(idx + 1));
                    settings[key] = value;
                }
            }
            return settings;
        }
    }
}
