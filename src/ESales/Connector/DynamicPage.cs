/*
 * Represents one named dynamic page query. Callers add subpanels and page attributes through
 * chained calls, then ask for content. RetrieveContentAsXml checks the arguments and adds the
 * session key, plus an optional test timestamp and customer and market headers. It encodes the
 * subpanels and attributes into a body and sends it through the cluster under the path derived
 * from the name. RetrieveContent parses that response stream with a PanelParser rooted at the
 * page's path under dynamic-pages, and at least one subpanel must be added before either call
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Valnovo.Util.DynamicPage;
using Valnovo.Util.String;

namespace Valnovo.ESales.Connector {
    public class DynamicPage {
        private static readonly Path DYNAMIC_PAGE_ROOT = Path.Root.Child("dynamic-pages");
        private static readonly Regex VALID_DYNAMIC_PAGE_PATTERN = new Regex("^[a-zA-Z][_a-zA-Z0-9-]*$");

        /// <summary>
        /// RetrieveContent() passes this to mean no caller arguments, and the shown code only reads
        /// it.
        /// </summary>
        private static Dictionary<string, string> EMPTY_DICT = new Dictionary<string, string>();

        private readonly Cluster _cluster;
        private readonly Session _session;
        private readonly string _displayName;
        private readonly string _path;
        private readonly List<Subpanel> _subpanels = new List<Subpanel>();
        private readonly Dictionary<string, string> _attributes = new Dictionary<string, string>();


        /// <summary>
        /// The parameter has the same name as the field, so the assignment below needs this. to
        /// reach the field. The display name keeps the caller's text for the request body, and the
        /// slugified form becomes the query path.
        /// </summary>
        internal DynamicPage(Cluster _cluster, Session session, string name) {
            if (name == null) {
                throw new IllegalArgumentException("Dynamic page name cannot be null.");
            }
            _displayName = name;
            _path = name.Slugify();
            _session = session;
            this._cluster = _cluster;
        }

        public DynamicPage AddSubpanel(Subpanel subpanel) {
            if (subpanel == null) {
                throw new IllegalArgumentException("Subpanel cannot be null.");
            }
            // Contains relies on Subpanel's equality, so what counts as a duplicate is whatever
            // that type's Equals decides.
            if(_subpanels.Contains(subpanel)) {
                throw new DuplicateSubpanelException("Each subpanel must have a unique name.");
            }
            _subpanels.Add(subpanel);
            return this;
        }

        /// <summary>
        /// A repeated name overwrites the earlier value instead of throwing, and AddAttributes
        /// behaves the same way for each pair.
        /// </summary>
        public DynamicPage AddAttribute(string name, string value) {
            _attributes[name] = value;
            return this;
        }

        public DynamicPage AddAttributes(IDictionary<string, string> attributes) {
            foreach(var attribute in attributes) {
                _attributes[attribute.Key] = attribute.Value;
            }
            return this;
        }

        public PanelContent RetrieveContent(Dictionary<string, string> dynamicPageArguments) {
            // The using block disposes the response stream once Parse returns or throws.
            using(var esalesResponse = RetrieveContentAsXml(dynamicPageArguments)) {
                var parser = new PanelParser(DYNAMIC_PAGE_ROOT.Child(_path));
                return parser.Parse(esalesResponse);
            }
        }

        public PanelContent RetrieveContent() {
            return RetrieveContent(EMPTY_DICT);
        }

        /// <summary>
        /// Callers of this overload own the returned stream and must dispose it.
        /// </summary>
        public Stream RetrieveContentAsXml(Dictionary<string, string> dynamicPageArguments) {
            if(dynamicPageArguments == null) {
                throw new IllegalArgumentException("Arguments cannot be null.");
            }

            if(_subpanels.Count < 1) {
                throw new MissingSubpanelException("The dynamic page does not have any subpanels.");
            }

            // session_key is always filled from the session below, so a caller value would clash
            // with it.
            if(dynamicPageArguments.ContainsKey("session_key")) {
                throw new IllegalArgumentException("Argument session_key is reserved and must not be specified.");
            }

            
            var DynamicPageArguments = new ArgMap {
                { "session_key", _session.Key },    
            };
            
            // The lock is held until QueryDynamicPage returns, so other code that locks the same
            // session object waits while its fields are read and the query runs.
            lock (_session) {
                foreach (var dynamicPageArgument in dynamicPageArguments) {
                    DynamicPageArguments.SafeAdd(dynamicPageArgument.Key, dynamicPageArgument.Value);
                }

                // A negative timestamp means none is set, so the argument is sent only for zero or
                // above.
                if(_session.Timestamp >= 0) {
                    DynamicPageArguments.SafeAdd("timestamp_for_testing", _session.Timestamp);
                }

                var headers = new ArgMap();
                
                if(_session.CustomerKey != null) {
                    headers.Add("eSales-customer_key", _session.CustomerKey);
                }
                if(_session.Market != null) {
                    headers.Add("eSales-market", _session.Market);
                }

                var body = SubpanelEncoder.EncodeBody(_subpanels, _displayName, _attributes);

                return _cluster.QueryDynamicPage(_path, DynamicPageArguments, headers, body);
            }
        }

        /// <summary>
        /// Example: top-sellers_2 matches, but 2top and top sellers do not, because the first
        /// character must be a letter and spaces are not allowed.
        /// </summary>
        internal static bool ValidName(string name) {
            return VALID_DYNAMIC_PAGE_PATTERN.IsMatch(name);
        }
   }
}
