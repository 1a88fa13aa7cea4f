/*
 * Reads from an underlying stream up to and including the first occurrence of a terminating byte
 * sequence, then reports end of stream. Match progress is kept between Read calls, so a terminator
 * split across calls is still found. Only reading works: Write, Position and Length throw, while
 * Seek, SetLength and Flush do nothing. Close closes the underlying stream.
 */
using System;
using System.Linq;
using System.IO;

namespace Valnovo.Util.Http
{
    internal class TerminatedInputStream : Stream
    {
        private readonly Stream _input;
        private readonly byte[] _termination;
        private int _matching;

        public TerminatedInputStream(Stream input, byte[] termination)
        {
            _input = input;
            _termination = termination;
        }

        public override int Read(byte[] b, int off, int len)
        {
            if(_matching == _termination.Length)
            {
                // Once the whole terminator has been seen, every later read returns 0 without
                // touching the input.
                return 0;
            }

            int read = 0;
            int available = 0;
            while(read < len)
            {
                if(available == 0)
                {
                    // Asks for no more than the terminator bytes still missing, so a read can
                    // never overshoot the terminator's end. For example, with a 4-byte terminator
                    // and 1 byte matched, at most 3 bytes are requested.
                    int t = _input.Read(b, off + read, Math.Min(_termination.Length - _matching, len - read));
                    if(t == 0)
                    {
                        // End of input stops the loop and returns the bytes read so far, or 0 when
                        // there were none.
                        break;
                    }
                    available = t;
                }
                // Each byte is checked in turn; a mismatch drops the partial match, and the current
                // byte may start the terminator anew.
                if(_termination[_matching] == b[off + read])
                {
                    _matching++;
                }
                else
                {
                    // For a terminator \r\n and input \r\r\n, the second \r fails to match \n and
                    // restarts the match at 1, and the following \n then completes it.
                    _matching = _termination[0] == b[off + read] ? 1 : 0;
                }

                read++;
                available--;
                // Stops right after the last terminator byte, so the caller gets that byte but
                // nothing after it.
                if(_termination.Length == _matching)
                {
                    break;
                }
            }
            return read;
        }

        public override void SetLength(long len)
        {
        }

        public override long Seek(long off, SeekOrigin origin)
        {
            return 0;
        }

        public override void Write(byte[] b, int off, int len)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override void Close()
        {
            _input.Close();
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }
    }
}
