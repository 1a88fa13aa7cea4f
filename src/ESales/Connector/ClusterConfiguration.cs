/*
 * Carries the result of RawClusterConfiguration.Parse: the parsed server list and the decoded
 * settings pairs, both stored exactly as passed in.
 */
using System.Collections.Generic;

namespace Valnovo.ESales.Connector
{
    internal class ClusterConfiguration
    {
        public ClusterConfiguration(List<ClusterUri.Server> servers, Dictionary<string, string> settingsParameters)
        {
            Servers = servers;
            SettingsParameters = settingsParameters;
        }

        public List<ClusterUri.Server> Servers { get;  }
        public Dictionary<string, string> SettingsParameters { get;  }
    }
}
