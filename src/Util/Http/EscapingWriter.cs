using System;
using System.IO;
using System.Text;

namespace Valnovo.Util.Http
{
    /// <summary>
    /// Writes the head of a request: Quote writes text as it is, Write percent-encodes a query key
    /// or value.
    /// </summary>
    internal class EscapingWriter
    {
        private readonly StreamWriter _writer;

        public EscapingWriter(Stream output)
        {
            _writer = new StreamWriter(output, new UTF8Encoding(false));
        }

        public void Quote(string s)
        {
            _writer.Write(s);
        }

        public void Quote(char c)
        {
            _writer.Write(c);
        }

        public void Write(string s)
        {
            _writer.Write(Uri.EscapeDataString(s));
        }

        public void Flush()
        {
            _writer.Flush();
        }
    }
}
