/*
 * Joins strings with a separator character and splits them back again. An escape character lets
 * separators appear inside elements, and an optional dedicated null character carries null
 * elements. Escaping on the way out is handed to a TextCodec built from the characters that need
 * protecting. Splitting is done here by a single left-to-right scan that treats the character
 * after an escape as literal. The convenience overloads all funnel into the StringBuilder,
 * TextWriter or ICollection versions.
 */
using System.Text;
using System.Collections.Generic;
using System.IO;
namespace Valnovo.Util.String
{
    public sealed class ListCodec
    {
        private readonly TextCodec _codec;
        private readonly char _separator;
        private readonly char _escapeChar;
        private readonly char _nullChar;
        private readonly bool _useNullChar;
        public ListCodec() : this(',')
        {
        }
        public ListCodec(char separator) : this(separator, '\\')
        {
        }
        /// <summary>
        /// Three characters but no null flag: nulls are not encoded and '#' stays an ordinary
        /// character.
        /// </summary>
        public ListCodec(char separator, char escapeChar) : this(separator, escapeChar, '#', false)
        {
        }
        public ListCodec(char separator, char escapeChar, char nullChar) : this(separator, escapeChar, nullChar, true)
        {
        }
        /// <summary>
        /// The characters in use must be distinct, because the decoder tests separator, then null
        /// character, then escape in turn, so an equal later one would never be reached.
        /// </summary>
        public ListCodec(char separator, char escapeChar, char nullChar, bool useNullChar)
        {
            _separator = separator;
            _escapeChar = escapeChar;
            _nullChar = nullChar;
            _useNullChar = useNullChar;
            if (separator == escapeChar)
            {
                throw new IllegalArgumentException("Separator must be different from the escape character");
            }
            string escapeChars;
            if (useNullChar)
            {
                if (separator == nullChar)
                {
                    throw new IllegalArgumentException("Separator must be different from the null character");
                }
                if (escapeChar == nullChar)
                {
                    throw new IllegalArgumentException("Null character must be different from the escape character");
                }
                // These are the characters given to TextCodec together with the escape character:
                // the separator, plus the null character only when it has meaning.
                escapeChars = new string(new[] { separator, nullChar });
            }
            else
            {
                escapeChars = new string(new[] { separator });
            }
            _codec = new TextCodec(escapeChars, _escapeChar);
        }

        public string EncodeList(params string[] elements)
        {
            StringBuilder sb = new StringBuilder();
            EncodeList(elements, sb);
            return sb.ToString();
        }

        public string EncodeList(IEnumerable<string> elements)
        {
            StringBuilder sb = new StringBuilder();
            EncodeList(elements, sb);
            return sb.ToString();
        }

        /// <summary>
        /// A separator is written only between elements, so an empty sequence writes nothing and a
        /// single element writes no separator. A null element becomes the bare null character when
        /// that is enabled; otherwise it goes to _codec like any other string.
        /// </summary>
        public void EncodeList(IEnumerable<string> elements, StringBuilder sb)
        {
            bool first = true;
            foreach (string element in elements)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(_separator);
                }
                if (_useNullChar && element == null)
                {
                    sb.Append(_nullChar);
                }
                else
                {
                    _codec.Encode(element, sb);
                }
            }
        }

        /// <summary>
        /// Produces the same output as the StringBuilder overload, written to a TextWriter instead.
        /// </summary>
        public void EncodeList(IEnumerable<string> elements, TextWriter sb)
        {
            bool first = true;
            foreach (string element in elements)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Write(_separator);
                }
                if (_useNullChar && element == null)
                {
                    sb.Write(_nullChar);
                }
                else
                {
                    _codec.Encode(element, sb);
                }
            }
        }

        public IList<string> DecodeList(string list)
        {
            IList<string> elements = new List<string>();
            DecodeList(list, elements);
            return elements;
        }

        /// <summary>
        /// Scans once, building the current element in sb; sb set to null marks that the current
        /// element is the null character. With ',' '\' '#', the input "a,#,b\,c" yields "a", null,
        /// "b,c". Empty input adds no elements at all, not one empty element, while an empty
        /// segment between two separators adds "". Results are appended to elements, which is not
        /// cleared first.
        /// </summary>
        public void DecodeList(string list, ICollection<string> elements)
        {
            if (list.Length == 0)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < list.Length; i++)
            {
                char ch = list[i];
                if (ch == _separator)
                {
                    // A null marker just before this separator is recorded as a null element.
                    if (sb == null)
                    {
                        elements.Add(null);
                    }
                    else
                    {
                        elements.Add(sb.ToString());
                    }
                    sb = new StringBuilder();
                }
                else if (_useNullChar && ch == _nullChar)
                {
                    // The null character must be the whole element. Text before it, or any
                    // character other than a separator after it, is rejected; at the very end of
                    // the input it is accepted.
                    if (sb.Length != 0)
                    {
                        throw new IllegalArgumentException("Null character is not a single element: " + sb);
                    }
                    if (list.Length > i + 1)
                    {
                        ch = list[i + 1];
                        if (ch != _separator)
                        {
                            throw new IllegalArgumentException("Null character must be followed by separator");
                        }
                    }
                    sb = null;
                }
                else
                {
                    // The escape character makes the following character literal, even when that
                    // is the separator, the null character or the escape itself; an escape as the
                    // last character throws.
                    if (ch == _escapeChar)
                    {
                        i++;
                        if (i < list.Length)
                        {
                            ch = list[i];
                        }
                        else
                        {
                            throw new IllegalArgumentException("Last character is an escape character");
                        }
                    }
                    sb.Append(ch);
                }
            }
            // The final element is recorded here because the input does not end with a separator,
            // so a trailing separator yields a trailing empty element.
            if (sb == null)
            {
                elements.Add(null);
            }
            else
            {
                elements.Add(sb.ToString());
            }
        }
    }
}
