/*
 * Immutable name and value pair for an XML attribute, constructible only within this assembly.
 * ToString joins name and value with '=' without quotes or escaping, so it is a display form
 * rather than XML.
 */
namespace Valnovo.Util.Xml
{
    public class Attribute
    {
        private readonly string _name;
        private readonly string _value;
        
        public string Name
        {
            get { return _name; }
        }

        public string Value
        {
            get { return _value; }
        }

        internal Attribute(System.Collections.Generic.IEnumerable<char> name,
                           System.Collections.Generic.IEnumerable<char> value)
        {
            _name = name.ToString();
            _value = value.ToString();
        }

        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }
}
