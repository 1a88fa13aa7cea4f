/*
 * Pairs a response body stream with its headers, defaulting to EmptyHeaders.Instance; Dispose
 * closes the stream, so it cannot be read afterwards.
 */
using System.IO;

namespace Valnovo.ESales.Connector
{
    internal class Response : System.IDisposable
    {
        public Response(Stream stream) : this(stream, EmptyHeaders.Instance)
        {
        }

        public Response(Stream stream, Headers headers)
        {
            Stream = stream;
            Headers = headers;
        }

        public Headers Headers { get; }

        public Stream Stream { get; }

        public void Dispose()
        {
            Stream.Close();
        }
    }
}
