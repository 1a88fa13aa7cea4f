/*
 * Converts between a map of facet selections and a compact text form, and defines the two
 * selection kinds it handles. Entries are joined with commas, each written as the attribute, a
 * colon and then either values joined by pipes or a bracketed min,max range. Colons, pipes, commas
 * and backslashes inside names and values are escaped with a backslash. Encode walks the map in
 * its own order and validates each selection before writing it. Decode moves a cursor left to
 * right: it reads an attribute with DecodeString, then hands the rest to Range.Parse or
 * PipedValues.Parse, which return the next position through DecodedValues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Valnovo.ESales.Connector {
    class FacetsCodec {
        private const char AttributeSeparator = ':';
        private const char ValueSeparator = '|';
        private const char EntrySeparator = ',';
        private const char EscapeChar = '\\';
        private static readonly char[] CharsToEscape = new[] {AttributeSeparator, ValueSeparator, EntrySeparator};

        /// <summary>
        /// Example: color with blue and red, followed by price with range 10 to 20, encodes as
        /// color:blue|red,price:[10,20].
        /// </summary>
        public string Encode(IDictionary<string, FacetValueSelection> map) {
            var sb = new StringBuilder();
            Encode(map, sb);
            return sb.ToString();
        }

        /// <summary>
        /// The key is written before its selection is validated, so when an entry fails, the
        /// caller's builder keeps the partial text.
        /// </summary>
        public void Encode(IDictionary<string, FacetValueSelection> map, StringBuilder a) {
            var first = true;
            foreach(var entry in map) {
                if(!first) {
                // ReSharper disable once RedundantToStringCall
                    a.Append(EntrySeparator.ToString());
                }
                first = false;

                if(string.IsNullOrEmpty(entry.Key)) {
                    throw new ArgumentException("Attribute names cannot be empty.");
                }
                EncodeString(a, entry.Key);
                entry.Value.Validate();
                entry.Value.AppendValueListTo(a);
            }
        }

        private static void EncodeString(StringBuilder a, string s) {
            foreach(char ch in s) {
                // Example: a value a:b becomes a\:b, and a backslash is doubled.
                if(ch == EscapeChar || CharsToEscape.Any(t => ch == t)) {
                    a.Append(EscapeChar);
                }
                a.Append(ch);
            }
        }

        /// <summary>
        /// Empty input gives an empty map. Repeated attributes are merged: color:red,color:blue
        /// yields one list with both values. Repeating an attribute that has a range throws.
        /// </summary>
        internal IDictionary<string, FacetValueSelection> Decode(string encodedMap) {
            IDictionary<string, FacetValueSelection> map = new Dictionary<string, FacetValueSelection>();
            var scratch = new StringBuilder();

            var length = encodedMap.Length;
            // The loop increment steps over the comma that ended the previous entry.
            for(var position = 0; position < length; position++) {
                position = DecodeString(encodedMap, position, length, scratch, AttributeSeparator);

                var attribute = scratch.ToString().Trim();
                if(attribute.Length == 0) {
                    throw new ArgumentException("Attribute names cannot be empty.");
                }
                // Example: the input color with no colon runs to the end of the string, so this
                // throws before any values are read.
                CheckBounds(position, length);
                FacetValueSelection previousValues;
                // previousValues stays null for a first occurrence and holds the earlier selection
                // for a repeat.
                map.TryGetValue(attribute, out previousValues);

                var decodedValues = DecodeValues(encodedMap, position, length, scratch, previousValues);
                map[attribute] = decodedValues.FacetValueSelection;

                // Whitespace after a value list or a closing bracket is allowed before the next
                // comma.
                position = SkipWhitespace(encodedMap, decodedValues.Position, length);
                if(position != length && encodedMap[position] != EntrySeparator) {
                    throw new ArgumentException("Expected '" + EntrySeparator + "' or end of string at position " + position + ".");
                }
            }
            return map;
        }

        private int SkipWhitespace(string encodedMap, int position, int end) {
            for(; position < end; position++) {
                if(!char.IsWhiteSpace(encodedMap[position])) {
                    return position;
                }
            }
            return position;
        }

        private static void CheckBounds(int position, int end) {
            if(position == end) {
                throw new ArgumentException("Premature end of string, expected ':' and attribute value.");
            }
        }

        /// <summary>
        /// Position is the index just past what was parsed: the comma or end of string for a value
        /// list, or the character after ] for a range.
        /// </summary>
        public class DecodedValues {
            public int Position { get; private set; }
            public FacetValueSelection FacetValueSelection { get; private set; }

            public DecodedValues(int position, FacetValueSelection facetValueSelection) {
                Position = position;
                FacetValueSelection = facetValueSelection;
            }                
        }

        private DecodedValues DecodeValues(string encodedMap, int position, int end, StringBuilder sb, FacetValueSelection previousValues) {
            // position is the colon, so scanning starts after it, and spaces before [ are skipped.
            var pos = SkipWhitespace(encodedMap, position + 1, end);
            if(pos < end && encodedMap[pos] == '['){
                var values = Range.Parse(encodedMap, pos, end, sb, previousValues);

                // Null means the bracket did not form a complete range, so the text is reparsed
                // from the colon as plain values. For example, size:[10] decodes as the single
                // value [10].
                if (values != null) {
                    values.FacetValueSelection.Validate();
                    return values;
                }
            }
            var pipedValues = PipedValues.Parse(encodedMap, position, end, sb, previousValues);
            pipedValues.FacetValueSelection.Validate();

            
            return pipedValues;
        }

        /// <summary>
        /// Reads one token into sb, undoing escapes, until the given separator, a comma or the end,
        /// and returns that stop index. An unescaped colon, pipe or comma that is not a stop
        /// character throws, so a:b:c fails at the second colon. A backslash at the very end stops
        /// the token without adding anything.
        /// </summary>
        private static int DecodeString(string encodedMap, int position, int end, StringBuilder sb, char separator) {
            sb.Length = 0;
            // Starting at the end counts as an immediate comma and gives an empty token.
            var ch = position == end ? EntrySeparator : encodedMap[position];
            while(ch != separator && ch != EntrySeparator) {
                if(ch == EscapeChar) {
                    if((position = position + 1) < end) {
                        ch = encodedMap[position];
                    } else {
                        return position;
                    }
                } else if(charInCharArray(ch, CharsToEscape)) {
                    throw new ArgumentException("Illegal non-escaped char '" + ch + "' at position" + position + ".");
                }
                sb.Append(ch);
                if((position = position + 1) != end) {
                    ch = encodedMap[position];
                } else {
                    ch = EntrySeparator;
                }
            }
            return position;
        }

        private static bool charInCharArray(char c, char[] chars) {
            foreach(var candidate in chars) {
                if(c == candidate) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Values are kept unique and in ordinal order through a SortedList that is used only for
        /// its keys.
        /// </summary>
        public class PipedValues : FacetValueSelection, IEnumerable<string> {
            private readonly SortedList<string, string> list = new SortedList<string, string>(StringComparer.Ordinal);

            public PipedValues() {
            }

            public PipedValues(params string[] values) {
                AddAll(values);
            }

            public void AddAll(IEnumerable<string> c) {
                foreach(var t in c) {
                    Add(t);
                }
            }

            /// <summary>
            /// A duplicate value is ignored: SortedList throws on a repeated key and that exception
            /// is swallowed. A null value is refused.
            /// </summary>
            public void Add(string s) {
                try {
                    list.Add(s, null);
                } catch(ArgumentException) when (s != null) {
                }
            }

            public IEnumerator<string> GetEnumerator() {
                return list.Keys.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }

            /// <summary>
            /// Example: blue and red are written as :blue|red. An empty list writes nothing, which
            /// is why Encode validates first.
            /// </summary>
            public void AppendValueListTo(StringBuilder a) {
                var first = true;
                foreach(var value in list.Keys) {
                    if(value == null) {
                        throw new ArgumentException("Attribute values cannot be null.");
                    }
                    a.Append(first ? AttributeSeparator : ValueSeparator);
                    first = false;
                    EncodeString(a, value);
                }
            }

            public void Validate() {
                if(list.Count == 0) {
                    throw new ArgumentException("Attribute values cannot be empty.");
                }
            }

            public static FacetsCodec.DecodedValues Parse(string encodedMap, int position, int end, StringBuilder sb, FacetsCodec.FacetValueSelection previousValues) {
                // A value list may extend an earlier list for the same attribute, but it may not
                // follow a range.
                if(previousValues != null && !(previousValues is PipedValues)) {
                    throw new ArgumentException("Specific values cannot be combined with ranges.");
                }
                var ret = previousValues == null ? new PipedValues() : (PipedValues) previousValues;
                // ch starts at the colon, and later at each pipe, that comes before a value. Each
                // pass reads one value, and the loop ends at a comma or the end of the string.
                var ch = encodedMap[position];

                while(ch != EntrySeparator) {
                    position = FacetsCodec.DecodeString(encodedMap, position + 1, end, sb, ValueSeparator);
                    // Values are trimmed, so color: red | blue gives red and blue.
                    ret.Add(sb.ToString().Trim());
                    ch = position >= end ? EntrySeparator : encodedMap[position];
                }
                return new DecodedValues(position, ret);
            }

            public override bool Equals(object o) {
                if(this == o) {
                    return true;
                }

                var that = o as PipedValues;
                if(that == null) {
                    return false;
                }
                return list.Keys.SequenceEqual(that.list.Keys);
            }

            public override int GetHashCode() {
                return list.Keys.Aggregate(17, (hash, value) => hash * 31 + value.GetHashCode());
            }

            public int Count { get { return list.Count; } }

            /// <summary>
            /// Adds the value if it is absent and removes it if it is present. FacetCollection then
            /// drops the attribute when the list is empty.
            /// </summary>
            public void Toggle(string value) {
                if(list.ContainsKey(value)) {
                    list.Remove(value);
                } else {
                    Add(value);
                }
            }
        }

        public interface FacetValueSelection {
            void AppendValueListTo(StringBuilder a);
            void Validate();
        }

        /// <summary>
        /// Bounds are stored as text and are checked as numbers only in Validate.
        /// </summary>
        public class Range : FacetValueSelection {
            public string Min { get; private set; }
            public string Max { get; private set; }

            public Range(string min, string max) {
                Min = min;
                Max = max;
            }

            private Range() {
            }

            public override bool Equals(object o) {
                var that = o as Range;
                return that != null && Min == that.Min && Max == that.Max;
            }

            public override int GetHashCode() {
                return (Min ?? "").GetHashCode() * 31 + (Max ?? "").GetHashCode();
            }

            public void AppendValueListTo(StringBuilder a) {
                // The char and the string concatenate to :[. The comma between the bounds is
                // written unescaped, while commas inside the bounds are escaped.
                a.Append(AttributeSeparator + "[");
                EncodeString(a, Min);
                a.Append(",");
                EncodeString(a, Max);
                a.Append("]");
            }

            public void Validate() {
                // Blank bounds fail first. Then each bound must parse as a double in the invariant
                // culture, so 1.5 and 1e3 pass while 1,5 fails.
                if(Min == null || Max == null || Min.Trim().Length == 0 || Max.Trim().Length == 0) {
                    throw new ArgumentException("Min and Max of range can not be empty");
                }
                CheckNumeric("min value", Min);
                CheckNumeric("max value", Max);
            }

            private void CheckNumeric(string name, string value) {
                double d;
                // NumberStyles.Float allows surrounding spaces, a leading sign, a decimal point
                // and an exponent, but no thousands separators.
                if(!Double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) {
                    throw new ArgumentException("Failed to parse " + name + ".");
                }
            }

            /// <summary>
            /// position points at the [ here. A null result tells DecodeValues to fall back to
            /// plain values, but a repeated attribute throws before that.
            /// </summary>
            public static DecodedValues Parse(string encodedMap, int position, int end, StringBuilder sb, FacetValueSelection previousValues) {
                if(previousValues != null) {
                    throw new ArgumentException("Can't combine ranges with other values.");
                }

                var ret = new Range();
                
                //Read min value
                position = FacetsCodec.DecodeString(encodedMap, position + 1, end, sb, ValueSeparator);
                // The min token stops at the comma. Reaching the end instead means no max follows.
                ret.Min = sb.ToString().Trim();

                if(position >= end) {
                    return null;
                }
                try {
                    //Read max value
                    position = FacetsCodec.DecodeString(encodedMap, position + 1, end, sb, ']');
                } catch(ArgumentException) {
                    return null;
                }

                // The max token can also stop at a second comma, as in [1,2,3], which is not a
                // range and so returns null.
                if(position == end || encodedMap[position] != ']') {
                    return null;
                }

                ret.Max = sb.ToString().Trim();
                // Skips past the closing bracket.
                return new DecodedValues(position + 1, ret);
            }
        }
    }
}
