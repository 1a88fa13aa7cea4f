/*
 * Sends a caller's stream to a target, reading it through a CountingStream wrapper. Length falls
 * back to -1 when the size can't be read. Rewind either seeks back to the start or reports whether
 * nothing has been read yet.
 */
namespace Valnovo.Util.Http
{

    public class StreamInputSource : IInputSource
    {
        private CountingStream countingStream;


        public StreamInputSource(System.IO.Stream s)
        {
            countingStream = new CountingStream(s);
        }

        public long Length()
        {
            try
            {
                // A NotSupportedException from Length becomes -1, meaning the size is unknown.
                return countingStream.Length;
            }
            catch (System.NotSupportedException)
            {
                return -1;
            }
        }

        public bool Rewind()
        {
            if (countingStream.CanSeek)
            {
                // Succeeds only if the seek actually lands at position 0.
                return countingStream.Seek(0, System.IO.SeekOrigin.Begin) == 0;
            }
            return !countingStream.Consumed;
        }

        public void SendTo(System.IO.Stream stream)
        {
            byte[] buffer = new byte[4096];
            int count;
            // Copies in 4096-byte chunks until Read returns 0, and leaves the target open.
            while ((count = countingStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                stream.Write(buffer, 0, count);
            }
        }

    }

}
