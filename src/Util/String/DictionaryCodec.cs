/*
 * Turns a string dictionary into one line of text and back by nesting two ListCodec layers. Each
 * entry becomes its key and value joined by '=' through entryCodec, and the entries are joined by
 * the configured separator through setCodec. Decoding undoes the outer layer first and then splits
 * each entry at its '='.
 */
using System.Text;
using System.Collections.Generic;
using System;

namespace Valnovo.Util.String
{
    public sealed class DictionaryCodec
    {
        private readonly ListCodec setCodec;
        private readonly ListCodec entryCodec;

        public DictionaryCodec() : this(',')
        {
        }

        public DictionaryCodec(char separator) : this(separator, '\\')
        {
        }

        /// <summary>
        /// Rejects a separator equal to the escape character before building either codec; the '='
        /// layer always uses a backslash escape.
        /// </summary>
        public DictionaryCodec(char separator, char escapeChar)
        {
            if (separator == escapeChar)
            {
                throw new IllegalArgumentException("Separator must be different from the escape character");
            }
            entryCodec = new ListCodec('=', '\\');
            setCodec = new ListCodec(separator, escapeChar);
        }

        public string EncodeDictionary(Dictionary<string, string> dict)
        {
            StringBuilder sb = new StringBuilder();
            EncodeDictionary(dict, sb);
            return sb.ToString();
        }
        
        /// <summary>
        /// Entries are written in the dictionary's enumeration order; an empty dictionary writes
        /// nothing to sb.
        /// </summary>
        public void EncodeDictionary(Dictionary<string, string> dict, StringBuilder sb)
        {
            var entries = new List<string>();
            foreach (var key in dict.Keys)
            {
                var entry = entryCodec.EncodeList(key, dict[key]);
                entries.Add(entry);
            }

            setCodec.EncodeList(entries, sb);
        }

        public Dictionary<string, string> DecodeDictionary(string dict)
        {
            Dictionary<string, string> _dict = new Dictionary<string, string>();
            DecodeDictionary(dict, _dict);
            return _dict;
        }

        /// <summary>
        /// Adds to d rather than replacing it, so a key already in d, or repeated in the text, ends
        /// with the last value decoded. For "a=1,b=2" with ',' the outer split gives "a=1" and
        /// "b=2", which set d["a"]="1" and d["b"]="2". An empty string adds nothing.
        /// </summary>
        public void DecodeDictionary(string dict, Dictionary<string, string> d)
        {
            if (dict.Length > 0)
            {
                foreach (var entry in setCodec.DecodeList(dict))
                {
                    var parsedEntry = entryCodec.DecodeList(entry);
                    // Anything other than exactly one unescaped '=' fails here: "a" splits into
                    // one part and "a=b=c" into three.
                    if (parsedEntry.Count != 2)
                    {
                        throw new IllegalArgumentException("Dictionary entry cannot be parsed: " + entry);
                    }
                    d[parsedEntry[0]] = parsedEntry[1];
                }
            }
        }
    }
}
