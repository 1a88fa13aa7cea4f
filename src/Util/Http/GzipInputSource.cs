/*
 * Feeds an underlying stream through gzip compression into a target stream. Length reports -1
 * because the compressed size isn't known before sending. The consumed flag set by SendTo makes
 * Rewind succeed afterwards only if the source can seek back to its start.
 */
using System.IO;
using System.IO.Compression;

namespace Valnovo.Util.Http
{
    public class GzipInputSource : IInputSource
    {
        private Stream source;
        // disable Rewind()
        private bool consumed;

        public GzipInputSource(Stream source)
        {
            this.source = source;
        }

        public long Length()
        {
            return -1;
        }

        public bool Rewind()
        {
            // Seeking a seekable source back to 0 clears consumed. Otherwise Rewind reports false
            // once SendTo has run.
            if (source.CanSeek && source.Seek(0, System.IO.SeekOrigin.Begin) == 0)
                this.consumed = false;

            return !consumed;
        }

        public void SendTo(Stream stream)
        {
            consumed = true;
            // With leaveOpen set to true, disposing the GZipStream writes the gzip trailer but
            // leaves the target stream open for the caller.
            using (GZipStream zip = new GZipStream(stream, System.IO.Compression.CompressionMode.Compress, true))
            {
                byte[] readBuffer = new byte[4096];
                int count;
                while ((count = source.Read(readBuffer, 0, readBuffer.Length)) > 0)
                {
                    zip.Write(readBuffer, 0, count);
                }
            }
        }
    }
}
