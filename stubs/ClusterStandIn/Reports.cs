// The reports of the cluster stand-in (a plain stand-in for the cluster server, not a rebuild of it).
namespace Stubs
{
    public sealed partial class ClusterStandIn
    {
        string Report(string name, Dictionary<string, string> query)
        {
            return null;
        }
    }
}
