using System;
using System.IO;

namespace Valnovo.Util.Http
{
    /// <summary>
    /// Passes reads through to the inner stream and tells whether any byte has been read, so that
    /// a stream that can't seek is known to be resendable only while nothing was consumed.
    /// </summary>
    internal class CountingStream : Stream
    {
        private readonly Stream _input;

        public CountingStream(Stream input)
        {
            _input = input;
        }

        public bool Consumed { get; private set; }

        public override int Read(byte[] b, int off, int len)
        {
            int read = _input.Read(b, off, len);
            if (read > 0)
            {
                Consumed = true;
            }
            return read;
        }

        public override long Seek(long off, SeekOrigin origin)
        {
            return _input.Seek(off, origin);
        }

        public override void Flush()
        {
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
        public override bool CanSeek { get { return _input.CanSeek; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return _input.Length; } }
        public override long Position { get { return _input.Position; } set { _input.Position = value; } }
    }
}
