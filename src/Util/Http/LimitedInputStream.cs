/*
 * Wraps an input stream and serves reads from it until a byte budget is used up. After that, Read
 * returns 0 even if the input has more. Closing it also closes the wrapped input. It cannot write
 * or seek.
 */
using System;
using System.IO;

namespace Valnovo.Util.Http
{
    /// <summary>
    /// Reads at most a given number of bytes of the input, then reports end of stream, so that an
    /// answer body ends at its Content-Length.
    /// </summary>
    internal class LimitedInputStream : Stream
    {
        private readonly Stream _input;
        protected long _remaining;

        public LimitedInputStream(Stream input, long length)
        {
            _input = input;
            _remaining = length;
        }

        public override int Read(byte[] b, int off, int len)
        {
            if (_remaining <= 0)
            {
                return 0;
            }
            // Asks for no more than what is left: with 10 bytes remaining and a 4096-byte buffer,
            // at most 10 bytes are read. The cast cannot overflow, because the minimum is never
            // more than len.
            int read = _input.Read(b, off, (int)Math.Min(len, _remaining));
            // Counts what actually arrived, which may be less than was asked for. If the input
            // ends early, Read returns 0 while _remaining is still positive.
            _remaining -= read;
            return read;
        }

        public override void Close()
        {
            _input.Close();
            base.Close();
        }

        /// <summary>
        /// Nothing is buffered for writing, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Seek(long off, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long len)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] b, int off, int len)
        {
            throw new NotSupportedException();
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    }
}
