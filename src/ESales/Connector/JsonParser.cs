/*
 * Turns a JSON string into plain .NET values by recursive descent over a JsonReader cursor. Parse
 * wraps the string in a reader, parse reads the first character, and parseRest switches on it,
 * calling itself for array items and going through parse for object values, with parseRestOfString
 * reading strings and keys. Each routine that consumes a value leaves the reader on that value's
 * last character, so the caller's next Read returns whatever follows. Numbers meet this rule by
 * stepping the reader back one character. Errors raised inside parseRest and parseRestOfString
 * leave as MalformedJsonException, and other exception types are wrapped with the original kept as
 * the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valnovo.ESales.Connector
{
    /// <summary>
    /// Small recursive JSON parser. Objects become Dictionary&lt;String,Object&gt;, arrays
    /// List&lt;Object&gt;, integers long, numbers with a fraction or exponent double, and null
    /// becomes null.
    /// </summary>
    public class JsonParser
    {
        /// <summary>
        /// Every parsing member is static, so no instance is needed to parse.
        /// </summary>
        public JsonParser()
        {
        }

        /// <summary>
        /// The one exception type the parsing routines throw for bad input; the two-argument form
        /// carries the underlying exception as InnerException.
        /// </summary>
        public class MalformedJsonException : System.Exception
        {
            public MalformedJsonException(String message) : base(message) { }
            public MalformedJsonException(String message, System.Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// Called after the opening quote and reads through the closing quote; other errors are
        /// wrapped as MalformedJsonException.
        /// </summary>
        private static String parseRestOfString(JsonReader r)
        {
            try
            {
                // Characters are appended one by one until an unescaped quote or the end of input
                // stops the loop.
                System.Text.StringBuilder buf = new System.Text.StringBuilder();
                int ch = r.Read();
                for (; ch > -1 && ch != '"'; ch = r.Read())
                {
                    if (ch == '\\')
                    {
                        // The character after a backslash picks the escape; at the end of input it
                        // is -1 and falls through to the illegal-escape error.
                        ch = r.Read();
                        if (ch == 'b') buf.Append('\b');
                        else if (ch == 'f') buf.Append('\f');
                        else if (ch == 'n') buf.Append('\n');
                        else if (ch == 'r') buf.Append('\r');
                        else if (ch == 't') buf.Append('\t');
                        else if (ch == '\"') buf.Append('"');
                        else if (ch == '\\') buf.Append('\\');
                        else if (ch == '/') buf.Append('/');
                        else if (ch == 'u')
                        {
                            Int32 utf = 0;
                            try
                            {
                                // Expect 4 digits that must be 0-f
                                utf |= (ch = r.Read()) == -1 ? -1 : Convert.ToInt32(((char)ch).ToString(), 16) << 12;
                                // If input ends, ORing in -1 sets every bit, and utf stays
                                // negative whatever else is ORed in, which the check below
                                // catches.
                                utf |= (ch = r.Read()) == -1 ? -1 : Convert.ToInt32(((char)ch).ToString(), 16) << 8;
                                utf |= (ch = r.Read()) == -1 ? -1 : Convert.ToInt32(((char)ch).ToString(), 16) << 4;
                                utf |= (ch = r.Read()) == -1 ? -1 : Convert.ToInt32(((char)ch).ToString(), 16);
                            }
                            catch (FormatException e)
                            {
                                // Convert.ToInt32 with base 16 throws FormatException for a
                                // character outside 0-9, a-f and A-F.
                                throw new MalformedJsonException(@"\u escape sequence not followed by 4 hex digits", e);
                            }
                            if (utf <= -1)
                            {
                                throw new MalformedJsonException(@"\u escape sequence not followed by 4 hex digits");
                            }
                            // The value becomes one UTF-16 code unit, so a character outside the
                            // basic plane arrives as two escapes, each appended separately.
                            buf.Append((char)utf);
                        }
                        else
                        {
                            // For example \x is rejected here with the offending character in the
                            // message.
                            throw new MalformedJsonException(@"\" + ((char)ch).ToString() + ", not a legal JSON escape sequence");
                        }
                    }
                    else
                    {
                        // Any other character, including a raw line break, is taken as it is.
                        buf.Append((char)ch);
                    }
                }
                // Running out of input before the closing quote is an error, not a truncated
                // string.
                if (ch == -1) throw new System.IO.EndOfStreamException("Input ended inside a quoted string");
                return buf.ToString();
            }
            catch (MalformedJsonException e)
            {
                // Rethrown unchanged so the general catch below does not wrap it a second time.
                throw e;
            }
            catch (Exception e)
            {
                // Errors such as the EndOfStreamException above become MalformedJsonException with
                // the original as inner exception.
                throw new MalformedJsonException(e.Message, e);
            }
        }


        private static UInt32 RotateLeft(UInt32 x, Byte n)
        {
            return x << n | x >> (32 - n);
        }

        /// <summary>
        /// Parses one value whose first character c has already been read; the reader is left on
        /// the value's last character.
        /// </summary>
        private static Object parseRest(Int32 c, JsonReader r)
        {
            try
            {
                // Whitespace before a value is allowed, so parse works whether or not spaces
                // follow a colon or bracket.
                c = skipWhitespace(c, r);
                // An empty or all-whitespace input ends up here.
                if (c <= -1) throw new System.IO.EndOfStreamException("End of input reached");

                switch (c)
                {
                    case '"':
                        return parseRestOfString(r);
                    case '{':
                        {
                            Dictionary<String, Object> result = new Dictionary<String, Object>();
                            c = skipWhitespace(r.Read(), r);
                            // For "{}" the first character is already }, so the loop is skipped
                            // and the empty dictionary is returned below; non-empty objects return
                            // from inside the loop.
                            while (c != '}')
                            {
                                // Input ending before the closing brace, for example "{\"a\":1",
                                // is caught here.
                                if (c <= -1) throw new System.IO.EndOfStreamException("End of input reached after a {");
                                if (c == '"')
                                {
                                    // parseRestOfString leaves the reader on the key's closing
                                    // quote, so the next Read gets the character after it.
                                    String key = parseRestOfString(r);
                                    // Duplicate keys are rejected instead of letting a later value
                                    // overwrite an earlier one.
                                    if (result.ContainsKey(key)) throw new MalformedJsonException("Cannot put duplicate keys in an object");
                                    // Whitespace is allowed between the key and the colon.
                                    c = skipWhitespace(r.Read(), r);
                                    if (c != ':') throw new MalformedJsonException("Object keys must be followed by :value, not " + ((char)c).ToString());

                                    // parse reads the value's first character itself, straight
                                    // after the colon.
                                    Object val = parse(r);
                                    result.Add(key, val);
                                    // After the value the reader sits on its last character, so
                                    // this Read gets the separator that follows.
                                    c = skipWhitespace(r.Read(), r);
                                    if (c == '}') return result;
                                    if (c != ',') throw new MalformedJsonException("Expected , or }");
                                    // After a comma the loop continues with c holding the next
                                    // key's first character, which must be a quote.
                                    c = skipWhitespace(r.Read(), r);
                                    if (c == '}') throw new MalformedJsonException("Trailing commas not allowed");
                                }
                                else
                                {
                                    // Unquoted keys and keywords in key position are rejected
                                    // here.
                                    throw new MalformedJsonException("Object keys must be strings");
                                }
                            }
                            return result;
                        }
                    case '[':
                        {
                            // For "[]" the loop is skipped and the empty list is returned.
                            List<Object> result = new List<Object>();
                            c = skipWhitespace(r.Read(), r);

                            while (c != ']')
                            {
                                if (c <= -1) throw new System.IO.EndOfStreamException("End of input reached after a {");
                                // Unlike objects, the first character is already in c, so
                                // parseRest is called directly.
                                Object o = parseRest(c, r);
                                result.Add(o);
                                // Items follow the same rule as object values: the reader is on
                                // the item's last character.
                                c = skipWhitespace(r.Read(), r);
                                if (c == ']') break;
                                if (c != ',')
                                {
                                    throw new MalformedJsonException("Expected , or ]");
                                }
                                // Reads the first character of the next item, which the loop head
                                // passes to parseRest.
                                c = skipWhitespace(r.Read(), r);
                                if (c == ']') throw new MalformedJsonException("Trailing commas not allowed");
                            }
                            return result;
                        }
                    case 't':
                        // Each letter is read and compared in turn, so input ending early gives -1
                        // and fails the comparison.
                        if ((c = r.Read()) != 'r') throw new MalformedJsonException("Unknown keyword beginning t" + ((char)c).ToString());
                        if ((c = r.Read()) != 'u') throw new MalformedJsonException("Unknown keyword beginning tr" + ((char)c).ToString());
                        if ((c = r.Read()) != 'e') throw new MalformedJsonException("Unknown keyword beginning tru" + ((char)c).ToString());
                        // Peeks without consuming, so that the character after the keyword is left
                        // for the caller.
                        c = r.Peek();
                        // "true," is accepted, since the comma is left unread, while "truex" is
                        // rejected; the IOException is wrapped as MalformedJsonException by the
                        // catch below.
                        if (char.IsLetterOrDigit((char)c)) throw new System.IO.IOException("Unknown keyword beginning true" + ((char)c).ToString());
                        return true;
                    case 'f':
                        if ((c = r.Read()) != 'a') throw new MalformedJsonException("Unknown keyword beginning f" + ((char)c).ToString());
                        if ((c = r.Read()) != 'l') throw new MalformedJsonException("Unknown keyword beginning fa" + ((char)c).ToString());
                        if ((c = r.Read()) != 's') throw new MalformedJsonException("Unknown keyword beginning fal" + ((char)c).ToString());
                        if ((c = r.Read()) != 'e') throw new MalformedJsonException("Unknown keyword beginning fals" + ((char)c).ToString());
                        // Same Peek check as for true, leaving the next character for the caller.
                        c = r.Peek();
                        if (char.IsLetterOrDigit((char)c)) throw new System.IO.IOException("Unknown keyword beginning false" + ((char)c).ToString());
                        return false;
                    case 'n':
                        if ((c = r.Read()) != 'u') throw new MalformedJsonException("Unknown keyword beginning n" + ((char)c).ToString());
                        if ((c = r.Read()) != 'l') throw new MalformedJsonException("Unknown keyword beginning nu" + ((char)c).ToString());
                        if ((c = r.Read()) != 'l') throw new MalformedJsonException("Unknown keyword beginning nul" + ((char)c).ToString());
                        // Same check again; a valid null returns a null reference, which an object
                        // value or list item stores as it is.
                        c = r.Peek();
                        if (char.IsLetterOrDigit((char)c)) throw new System.IO.IOException("Unknown keyword beginning null" + ((char)c).ToString());
                        return null;
                    case '-':
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        {

                            // Digits are collected into a buffer, and lastPosition records where
                            // the last number character was read.
                            bool real = false;
                            // Stays -1 only if no number character was consumed, in which case the
                            // reader is not moved back.
                            int lastPosition = -1;
                            System.Text.StringBuilder oneBigNumber = new System.Text.StringBuilder();

                            if (c == '-')
                            {
                                oneBigNumber.Append((char)c);
                                // The sign is recorded before reading on, so "-5" keeps both
                                // characters in the buffer.
                                lastPosition = r.Position;
                                c = r.Read();
                                if (!char.IsDigit((char)c)) throw new System.FormatException("JSON requires a digit follow a leading minus sign");
                            }

                            // Reached with the first digit either from the switch or after a minus
                            // sign.
                            if (c == '0')
                            {
                                oneBigNumber.Append((char)c);
                                lastPosition = r.Position;
                                c = r.Read();
                                // A leading zero cannot be followed by another digit, so "01" is
                                // rejected while "0.5" is accepted.
                                if (char.IsDigit((char)c)) throw new System.FormatException("JSON requires numbers not start with a 0");
                            }

                            // The loop accepts digits, e, E and . in any order; for example
                            // "1.2.3" passes the loop and then double.Parse throws
                            // FormatException, which is wrapped below.
                            while (char.IsDigit((char)c) || c == 'e' || c == 'E' || c == '.')
                            {
                                if (c == 'e' || c == 'E')
                                {
                                    real = true;
                                    oneBigNumber.Append((char)c);
                                    lastPosition = r.Position;
                                    c = r.Read();
                                    // An optional sign after the exponent, as in "1e-3".
                                    if (c == '+' || c == '-')
                                    {
                                        oneBigNumber.Append((char)c);
                                        lastPosition = r.Position;
                                        c = r.Read();
                                    }
                                    // "1e" or "1e+" with no following digit is rejected here.
                                    if (!char.IsDigit((char)c)) throw new MalformedJsonException("JSON requires a number follow an exponent");
                                }

                                else if (c == '.')
                                {
                                    real = true;
                                    oneBigNumber.Append((char)c);
                                    lastPosition = r.Position;
                                    c = r.Read();
                                    // "1." with no digit after the point is rejected here.
                                    if (!char.IsDigit((char)c)) throw new MalformedJsonException("JSON requires a number follow an solidus");
                                }

                                // The character after e or . has already been checked to be a
                                // digit and is added here.
                                oneBigNumber.Append((char)c);
                                // lastPosition always tracks the last character added to the
                                // buffer.
                                lastPosition = r.Position;
                                // When input runs out, Read returns -1 without moving Position,
                                // and -1 as a char is not a digit, so the loop ends.
                                c = r.Read();
                            }

                            // The reader has read one character past the number; stepping back
                            // leaves that character for the caller's next Read.
                            if (lastPosition != -1)
                                r.GoToPosition(lastPosition);

                            // "12" becomes a long, while "12.0" or "1e3" becomes a double; values
                            // are read with the invariant culture, so a comma is never a decimal
                            // separator.
                            if (real)
                                return double.Parse(oneBigNumber.ToString(), System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

                            else return long.Parse(oneBigNumber.ToString(), System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

                        }

                    default:
                        // Any other first character, such as a single quote or a stray }, is
                        // rejected here.
                        throw new MalformedJsonException("JSON values cannot start with " + ((char)c).ToString());
                }
            }
            catch (MalformedJsonException fe)
            {
                // Same rethrow as in parseRestOfString, so messages are not wrapped twice.
                throw fe;
            }
            catch (Exception e)
            {
                // FormatException from the number checks, an IOException from the keyword checks
                // and EndOfStreamException all become MalformedJsonException.
                throw new MalformedJsonException(e.Message, e);
            }
        }

        /// <summary>
        /// Returns the first character that is not whitespace, or -1 at the end of input.
        /// </summary>
        private static Int32 skipWhitespace(Int32 c, JsonReader r)
        {
            while (c > -1 && Char.IsWhiteSpace((char)c)) c = r.Read();
            // -1 passes through unchanged, so callers test for end of input themselves.
            return c;
        }

        /// <summary>
        /// Reads the first character of a value and hands it to parseRest; object values are parsed
        /// through here, straight after the colon.
        /// </summary>
        private static Object parse(JsonReader r)
        {
            try
            {
                // Whitespace after a colon is skipped inside parseRest, not here.
                Int32 c = r.Read();

                return parseRest(c, r);
            }
            catch (IndexOutOfRangeException e)
            {
                // An IndexOutOfRangeException that escapes while reading the value is reported as
                // MalformedJsonException.
                throw new MalformedJsonException("getting first character of value", e);
            }
        }

        /// <summary>
        /// Parses only the first value; anything after it in the string is not checked.
        /// </summary>
        public static Object Parse(String s)
        {
            // "" gives -1 as its first character and fails with end of input, while "1 x" returns
            // 1 because the text after the first value is never read.
            return parse(new JsonReader(s));
        }


    }
}
