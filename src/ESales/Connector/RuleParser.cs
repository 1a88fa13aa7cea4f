using System.Collections.Generic;
using System.IO;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector
{

    /// <summary>Parses a rules document.</summary>
    public class RuleParser
    {
        /// <summary>
        /// The list is filled when Parse runs, so reading ScanRules before that gives whatever the
        /// listener holds before any document is seen.
        /// </summary>
        private readonly ListListener _scanRuleListener = new ListListener(Util.Xml.Path.Parse("rules/scan_rules/class"));
        private readonly ListListener _stringRuleListener = new ListListener(Util.Xml.Path.Parse("rules/string_rules/class"));

        /// <summary>The scan rules.</summary>
        public IList<string> ScanRules
        {
            get { return _scanRuleListener.List; }
        }

        /// <summary>The string rules.</summary>
        public IList<string> StringRules
        {
            get { return _stringRuleListener.List; }
        }

        /// <summary>Parses a rules document, does not close the stream after parsing it.</summary>
        public void Parse(Stream xmlStream)
        {
            // Each listener is registered under its section, so class entries under scan_rules and
            // under string_rules end up in separate lists.
            var registry = new Registry();
            registry.Register("rules/scan_rules", _scanRuleListener);
            registry.Register("rules/string_rules", _stringRuleListener);

            var parser = new XmlParser();
            parser.Parse(xmlStream, registry);
        }
    }
}
