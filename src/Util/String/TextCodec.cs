using System.IO;
using System.Text;

namespace Valnovo.Util.String
{
    /// <summary>
    /// Writes text with the escape character before each of the escaped characters and before
    /// the escape character itself; for example "a,b\\c" gives "a\\,b\\\\c" when ',' is escaped.
    /// A null text writes nothing.
    /// </summary>
    public sealed class TextCodec
    {
        private readonly string _escapeChars;
        private readonly char _escapeChar;

        public TextCodec(string escapeChars, char escapeChar)
        {
            _escapeChars = escapeChars;
            _escapeChar = escapeChar;
        }

        public void Encode(string text, StringBuilder sb)
        {
            foreach (char ch in text ?? "")
            {
                if (ch == _escapeChar || _escapeChars.IndexOf(ch) >= 0)
                {
                    sb.Append(_escapeChar);
                }
                sb.Append(ch);
            }
        }

        public void Encode(string text, TextWriter writer)
        {
            StringBuilder sb = new StringBuilder();
            Encode(text, sb);
            writer.Write(sb.ToString());
        }
    }
}
