using Valnovo.Util.Java;
using System.Collections.Generic;
using System.IO;

namespace Valnovo.ESales.Connector {
/** @see Session.panel */
public sealed class Panel {
    private readonly Cluster _cluster;
    private readonly Session _session;
    private readonly Path _path;

    private static readonly Dictionary<string, string> NoParams = new Dictionary<string, string>();

    internal Panel(Cluster cluster, Session session, Path path) {
        _cluster = cluster;
        _session = session;
        _path = path;
    }

    /** @see #retrieveContent(java.util.Map) */
    public PanelContent RetrieveContent() {
        return RetrieveContent(NoParams);
    }

    /**
     * Retrieve the content beneath this path.
     *
     * @param arguments Query argument overrides. May no be null. Use the empty map instead.
     * @return The content.
     * @throws InvalidQueryException Thrown if one of the arguments reseved by the connector API is given in the arguments parameter.
     * @throws PanelException Thrown if the panel might not be evaluated, i.e. in some suspendion situations.
     */
    public PanelContent RetrieveContent(Dictionary<string, string> arguments) {
        using (var stream = RetrieveContentAsXml(arguments)) {
            var pp = new PanelParser(_path);
            return pp.Parse(stream);
        }
    }

    /**
    * Retrieve the content beneath this path directly as an XML-document.
    *
    * @return The content.
    * @throws InvalidQueryException Thrown if one of the arguments reseved by the connector API is given in the arguments parameter.
    * @throws PanelException Thrown if the panel might not be evaluated, i.e. in some suspendion situations.
    */
    public Stream RetrieveContentAsXml() {
        return RetrieveContentAsXml(NoParams);
    }

    /**
     * Retrieve the content beneath this path directly as an xml document.
     *
     * @param arguments Query argument overrides. May no be null. Use the empty map instead.
     * @return The content.
     * @throws InvalidQueryException Thrown if one of the arguments reseved by the connector API is given in the arguments parameter.
     * @throws PanelException Thrown if the panel might not be evaluated, i.e. in some suspendion situations.
     */
    public Stream RetrieveContentAsXml(Dictionary<string, string> arguments) {
        // The session key is always taken from the session; a caller must not supply one.
        if (arguments.ContainsKey("session_key")) {
            throw new IllegalArgumentException("Argument session_key is reserved and must not be specified.");
        }
        var a = new ArgMap {{"session_key", _session.Key}};
        // Locked so that the session's timestamp, customer key and market are read together while
        // other threads may change them.
        lock (_session) {
            foreach (var arg in arguments)
                a.SafeAdd(arg.Key, arg.Value);
            // A negative timestamp means none is set, so no testing timestamp is sent.
            if (_session.Timestamp >= 0)
                a.SafeAdd("timestamp_for_testing", _session.Timestamp);

            var headers = new ArgMap();

            // Customer and market travel as headers, and only when set.
            if (_session.CustomerKey != null) {
                headers.Add("eSales-customer_key", _session.CustomerKey);
            }
            if (_session.Market != null) {
                headers.Add("eSales-market", _session.Market);
            }

            return _cluster.QueryPanel(_path.ToString(), a, headers);
        }
    }
}
}
