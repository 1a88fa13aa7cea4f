using System;
using System.IO;
using System.Text;

namespace Valnovo.Util.Http
{
    /// <summary>
    /// Reads an answer body in the chunked transfer coding of HTTP/1.1: hands on the data of each
    /// chunk, and reports end of stream after the last, empty chunk and its trailer. Each chunk
    /// is read as a limited stream of the chunk's size.
    /// </summary>
    internal class ChunkedTransferCodingInputStream : LimitedInputStream
    {
        private readonly Stream _input;
        private bool _ended;

        public ChunkedTransferCodingInputStream(Stream input) : base(input, 0)
        {
            _input = input;
        }

        public override int Read(byte[] b, int off, int len)
        {
            if (_ended || len == 0)
            {
                return 0;
            }
            if (_remaining == 0)
            {
                // The size line is hexadecimal and may carry extensions after ';'.
                _remaining = Convert.ToInt64(ReadLine().Split(';')[0].Trim(), 16);
                if (_remaining == 0)
                {
                    while (ReadLine().Length > 0) { }
                    _ended = true;
                    return 0;
                }
            }
            int read = base.Read(b, off, len);
            if (read == 0)
            {
                throw new IOException("Connection closed inside a chunk");
            }
            if (_remaining == 0)
            {
                // The CR LF that ends the chunk data.
                ReadLine();
            }
            return read;
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            for (int c = _input.ReadByte(); c != '\n'; c = _input.ReadByte())
            {
                if (c < 0)
                {
                    throw new IOException("Connection closed inside a chunk");
                }
                if (c != '\r')
                {
                    line.Append((char)c);
                }
            }
            return line.ToString();
        }
    }
}
