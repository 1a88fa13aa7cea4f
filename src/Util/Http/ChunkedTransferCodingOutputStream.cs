/*
 * Wraps an output stream and writes what it is given as HTTP/1.1 chunks, each framed by its size
 * in hex and CRLFs. The caller must call End once after the last write to send the terminating
 * zero chunk and flush. It is write-only: reading, seeking, length and position throw
 * NotSupportedException.
 */
using System;
using System.IO;
using System.Text;

namespace Valnovo.Util.Http
{
    /// <summary>
    /// Writes a request body in the chunked transfer coding of HTTP/1.1: each write becomes one
    /// chunk, and End writes the last, empty chunk.
    /// </summary>
    internal class ChunkedTransferCodingOutputStream : Stream
    {
        private static readonly byte[] Crlf = { 13, 10 };
        private readonly Stream _output;

        public ChunkedTransferCodingOutputStream(Stream output)
        {
            _output = output;
        }

        public override void Write(byte[] b, int off, int len)
        {
            // An empty chunk would end the body, so empty writes send nothing.
            if (len == 0)
            {
                return;
            }
            // The size line is lowercase hex without leading zeros: a 300-byte write becomes 12c,
            // CRLF, the 300 bytes, then CRLF.
            byte[] size = Encoding.ASCII.GetBytes(len.ToString("x"));
            _output.Write(size, 0, size.Length);
            _output.Write(Crlf, 0, Crlf.Length);
            _output.Write(b, off, len);
            _output.Write(Crlf, 0, Crlf.Length);
        }

        public void End()
        {
            // A zero-size line, then the blank line that closes an empty trailer. Nothing records
            // that End ran, so it must come once and after every Write.
            byte[] last = Encoding.ASCII.GetBytes("0\r\n\r\n");
            _output.Write(last, 0, last.Length);
            _output.Flush();
        }

        public override void Flush()
        {
            _output.Flush();
        }

        public override int Read(byte[] b, int off, int len)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long off, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long len)
        {
            throw new NotSupportedException();
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    }
}
