/*
 * Describes a named subpanel that points at a public root panel, with argument and attribute maps
 * filled through chainable Add methods. The public panel path is checked against a regular
 * expression at construction, and an invalid path throws with a message chosen by
 * InvalidPublicPanelMessage. Equality and hashing use only the name, so two subpanels with the
 * same name but different panels or arguments compare equal and a set keeps just one of them.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Valnovo.ESales.Connector
{
    public class Subpanel
    {
        /// <summary>
        /// Requires a slash and one segment that starts with a lowercase letter or underscore,
        /// continues with lowercase letters, digits or underscores, and allows single hyphens but
        /// none at the end: "/top-sellers" matches, while "/a--b", "/a-", "/A" and "/x/y" do not.
        /// </summary>
        private static readonly Regex VALID_PUBLIC_PANEL_PATTERN = new Regex("^/[_a-z](-?([_a-z0-9]+-?)*[_a-z0-9])?$");

        private readonly string name;
        private readonly string publicPanel;
        private readonly Dictionary<string, string> subpanelArguments;
        private readonly Dictionary<string, string> attributes;

        public static Subpanel Create(string name, string publicPanel)
        {
            return new Subpanel(name, publicPanel);
        }

        internal Subpanel(string name, string publicPanel) : this(name, publicPanel, new Dictionary<string, string>(), new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// The dictionaries are stored as given, so later Add calls also change the caller's
        /// dictionaries. The name is not checked, yet Equals and GetHashCode call methods on it, so
        /// it must be non-null.
        /// </summary>
        internal Subpanel(string name, string publicPanel, Dictionary<string, string> arguments, Dictionary<string, string> attributes)
        {
            this.name = name;
            if (!ValidPublicPanel(publicPanel)) {
                throw new IllegalArgumentException(InvalidPublicPanelMessage(publicPanel));
            }

            this.publicPanel = publicPanel;
            subpanelArguments = arguments;
            this.attributes = attributes;
        }

        public Subpanel AddArgument(string name, string value)
        {
            // An existing key is overwritten rather than rejected.
            subpanelArguments[name] = value;
            return this;
        }

        public Subpanel AddArguments(Dictionary<string, string> arguments)
        {
            foreach (var pair in arguments) {
                subpanelArguments[pair.Key] = pair.Value;
            }
            return this;
        }

        public Subpanel AddAttribute(string name, string value)
        {
            attributes[name] = value;
            return this;
        }

        public Subpanel AddAttributes(IDictionary<string, string> attributes)
        {
            foreach (var pair in attributes) {
                this.attributes[pair.Key] = pair.Value;
            }
            return this;
        }

        private static string InvalidPublicPanelMessage(string publicPanel)
        {
            // Messages are tried in order: a missing leading slash first, then a path that
            // Path.Parse splits into more than two elements, and otherwise the generic message.
            if (!publicPanel.StartsWith("/")) {
                return "Public panel path must start with /.";
            }

            if (Path.Parse(publicPanel).Length > 2) {
                return "Subpanels in a dynamic page may only refer to public root panels.";
            }

            return "Illegal public panel path.";
        }

        internal static bool ValidPublicPanel(string publicPanel)
        {
            return VALID_PUBLIC_PANEL_PATTERN.IsMatch(publicPanel);
        }

        public override bool Equals(object obj)
        {
            // Reference comparison, since Subpanel defines no == operator of its own.
            if (this == obj) {
                return true;
            }

            // Requires the exact same runtime type, so a subclass instance never equals a plain
            // Subpanel with the same name.
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }

            Subpanel that = (Subpanel) obj;
            return name.Equals(that.name);
        }

        public override int GetHashCode()
        {
            return name.GetHashCode();
        }

        internal string Name => name;

        internal string PublicPanel => publicPanel;

        internal Dictionary<string, string> Arguments => subpanelArguments;

        internal Dictionary<string, string> Attributes => attributes;
    }
}
