/*
 * Speaks HTTP/1.1 over one new socket per call. Each public method connects through the subclass's
 * socket and stream, then writes a GET or POST request line with a query string, Host, optional
 * Basic authorization and body-length headers, and sends any body. ProcessResponse then reads the
 * status line and headers. A 2xx body is returned as a stream, while 3xx, 4xx, 5xx and other codes
 * are turned into exceptions once their bodies are read. Methods that return a stream leave the
 * socket open for the caller, the others drain the reply and close it, and any failure closes the
 * socket before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Text.RegularExpressions;
using System.Text;

namespace Valnovo.Util.Http
{
    /// <summary>
    /// Base class for network level communication.
    /// </summary>
    /// <remarks>Handles everything above the socket itself.
    /// @deprecated
    /// </remarks>
    [Obsolete]
    internal abstract class NetworkClient : Client
    {
        /// <summary>
        /// Group 1 is the code plus reason phrase, so "HTTP/1.1 404 Not Found" yields "404 Not
        /// Found". Spc needs at least one space between tokens, with any spaces or tabs around it.
        /// </summary>
        private static readonly Regex StatusLinePattern = new Regex("HTTP/\\d+\\.\\d+" + Spc + "(\\d\\d\\d" + Spc + ".*)");
        /// <summary>
        /// Group 1 takes the first run of non-blank characters after the colon. The header name is
        /// matched case-sensitively.
        /// </summary>
        private static readonly Regex LocationPattern = new Regex("Location[ \t]*:[ \t]*([^ \t]+)[ \t]*");
        /// <summary>
        /// Only digits are accepted. A value above Int32.MaxValue makes the later Int32.Parse throw
        /// OverflowException.
        /// </summary>
        private static readonly Regex ContentLengthPattern = new Regex("Content-Length[ \t]*:[ \t]*(\\d+)[ \t]*");
        /// <summary>
        /// Matches case-insensitively whenever "chunked" appears anywhere in the value, as in
        /// "transfer-encoding: gzip, chunked".
        /// </summary>
        private static readonly Regex ChunkedPattern = new Regex("Transfer-Encoding[ \t]*:.*chunked", RegexOptions.IgnoreCase);
        /// <summary>The content length that stands for a chunked body.</summary>
        private const int Chunked = -2;

        /// <summary>
        /// The leading space separates the path from the version in the request line.
        /// </summary>
        private const string HttpVersion = " HTTP/1.1";
        private const string CRLF = "\r\n";
        private const string ServerCharset = "UTF-8";

        private const string Spc = "[ \t]* [ \t]*";

        /// <summary>
        /// Set once by the constructor. Used to connect, to add a non-default port to the Host
        /// header, and in error messages.
        /// </summary>
        public IPEndPoint IpEndPoint { get; private set; }

        /// <summary>
        /// The name as given, not the resolved address, goes into the Host header.
        /// </summary>
        private readonly string _host;

        protected enum HttpMethod
        {
            Get = 0,
            Post = 1
        }

        /// <summary>
        /// Takes the first IPv4 address DNS returns and ignores any others. A host that resolves
        /// only to IPv6 addresses throws UnknownHostException.
        /// </summary>
        internal NetworkClient(string host, int port)
        {
            _host = host;
            foreach (var addr in Dns.GetHostAddresses(host))
                if (addr.AddressFamily == AddressFamily.InterNetwork)
                {
                    IpEndPoint = new IPEndPoint(addr, port);
                    break;
                }
            if (IpEndPoint == null)
                throw new UnknownHostException("Unable to find remote host: " + host);
        }

        /// <summary>
        /// The timeout argument becomes the send and receive timeout, while the connect wait uses
        /// the inherited ConnectionTimeout.
        /// </summary>
        private Socket OpenSocket(int timeout)
        {
            Socket s = CreateSocket();
            s.NoDelay = true;
            s.ReceiveTimeout = timeout;
            s.SendTimeout = timeout;
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            // The connect runs asynchronously so the wait below can bound it.
            var asyncResult = s.BeginConnect(IpEndPoint, null, s);
            // If the wait ends in time the socket is returned. Otherwise it is closed, ignoring
            // IOException, and the IOException below is thrown.
            if (asyncResult.AsyncWaitHandle.WaitOne(ConnectionTimeout))
                return s;
            else
                try {s.Close();} catch (IOException) {}
            throw new IOException(string.Format("Connect to {0} timed out", IpEndPoint));
        }

        /// <summary>
        /// Supplies an unconnected socket that OpenSocket configures and connects.
        /// </summary>
        internal abstract Socket CreateSocket();
        
        /// <summary>
        /// Wraps a connected socket. Every request and response byte passes through the stream it
        /// returns.
        /// </summary>
        internal abstract Stream SocketStream(Socket socket);

        public override TextReader GetChars(string path, Dictionary<string, string> args)
        {
            // Response bytes are decoded as UTF-8.
            return new StreamReader(GetBytes(path, args), Encoding.UTF8);
        }

        public override Stream GetBytes(string path, Dictionary<string, string> args)
        {
            return GetBytes(path, args, GetTimeout);
        }

        public override Stream GetLongBytes(string path, Dictionary<string, string> args)
        {
            return GetBytes(path, args, LongGetTimeout);
        }

        public override Stream GetVeryLongBytes(string path, Dictionary<string, string> args)
        {
            return GetBytes(path, args, VeryLongGetTimeout);
        }

        /// <summary>
        /// On success the socket stays open and the returned stream owns the rest of the response,
        /// so the caller must read and close it. Only a failure closes the socket here.
        /// </summary>
        private Stream GetBytes(string path, Dictionary<string, string> args, int timeout)
        {
            Socket socket=null;
            try
            {
                socket = OpenSocket(timeout);
                Stream socketStream = SocketStream(socket);
                // Writes go through a BufferedStream that SendRequest flushes. The response is
                // parsed from the unbuffered socket stream.
                Stream stream = new BufferedStream(socketStream);
                SendRequest(HttpMethod.Get, path, args, true, stream, false);
                return ProcessResponse(socketStream);
            }
            catch
            {
                if (socket != null)
                    try
                    {
                        socket.Close();
                    }
                    catch
                    {
                    }
                throw;
            }
        }

        public override void PostBytes(string path, Dictionary<string, string> args, Stream body)
        {
            // The bytes are decoded as UTF-8 and re-encoded by SendChars. A null body becomes a
            // null reader, which sends Content-Length: 0.
            PostChars(path, args, body == null ? null : new StreamReader(body, Encoding.GetEncoding(ServerCharset)));
        }

        public override void PostBytes(string path, Dictionary<string, string> args, Stream body, bool chunked)
        {
            SendBytes(path, args, body, PostTimeout, chunked);
        }

        /// <summary>
        /// Like GetBytes, the socket is left open for the returned stream unless something throws.
        /// The response is read back through the same BufferedStream used for writing.
        /// </summary>
        public override Stream PostAndGetBytes(string path, Dictionary<string, string> args, Stream body)
        {
            int timeout = PostTimeout;
            Socket socket=null;
            try
            {
                socket = OpenSocket(timeout);
                Stream stream = new BufferedStream(SocketStream(socket));
                body = Buffered(body);
                // A null body gives emptyBody true and Content-Length: 0. Otherwise the in-memory
                // copy supplies the length.
                SendRequest(HttpMethod.Post, path, args, body == null, stream, false, body == null ? 0 : body.Length);
                SendBody(body, stream,false);
                return ProcessResponse(stream);
            }
            catch
            {
                if (socket != null)
                    try
                    {
                        socket.Close();
                    }
                    catch
                    {
                    }
                throw;
            }
        }

        public override void PostChars(string path, Dictionary<string, string> args, TextReader body)
        {
            SendChars(path, args, body, PostTimeout);
        }

        /// <summary>
        /// The response body is read to its end and discarded, then the socket is closed. Redirects
        /// and error codes still arrive as exceptions.
        /// </summary>
        private void SendChars(string path, Dictionary<string, string> args, TextReader body, int timeout)
        {
            Socket socket=null;
            try
            {
                socket = OpenSocket(timeout);
                var socketStream = SocketStream(socket);
                Stream stream = new BufferedStream(socketStream);
                // The body is encoded first, so that its length is known for the Content-Length
                // header.
                var encoded = new MemoryStream();
                // Encodes into memory first. For example, "é" costs two UTF-8 bytes, so
                // Content-Length must count bytes, not characters.
                SendBody(body, encoded);
                // Rewinds so the second SendBody reads the encoded bytes from the start.
                encoded.Position = 0;
                SendRequest(HttpMethod.Post, path, args, body == null, stream, false, encoded.Length);
                SendBody(encoded, stream, false);
                ExhaustBody(ProcessResponse(socketStream));
                socket.Close();
                socket = null;
            }
            catch
            {
                if (socket != null)
                    try
                    {
                        socket.Close();
                    }
                    catch
                    {
                    }
                throw;
            }
        }

        public override void Put(string path, Dictionary<string, string> args)
        {
            SendBytes(path, args, null, PutTimeout);
        }

        private void SendBytes(string path, Dictionary<string, string> args, Stream body, int timeout)
        {
            SendBytes(path, args, body, timeout, false);
        }

        /// <summary>
        /// Always sends POST, so Put issues a POST with an empty body. Without chunking the body is
        /// copied into memory to learn its length.
        /// </summary>
        private void SendBytes(string path, Dictionary<string, string> args, Stream body, int timeout, bool chunked)
        {
            Socket socket=null;
            try
            {
                socket = OpenSocket(timeout);
                var socketStream = SocketStream(socket);
                Stream stream = new BufferedStream(socketStream);
                if (!chunked)
                    body = Buffered(body);
                // With chunked set, the length argument is ignored unless the body is null, in
                // which case Content-Length: 0 is sent instead.
                SendRequest(HttpMethod.Post, path, args, body == null, stream, chunked, chunked || body == null ? 0 : body.Length);
                SendBody(body, stream, chunked);
                // The reply must be read through before closing, and a non-2xx status throws from
                // ProcessResponse.
                ExhaustBody(ProcessResponse(socketStream));
                socket.Close();
                socket = null;
            }
            catch
            {
                if (socket != null)
                    try
                    {
                        socket.Close();
                    }
                    catch
                    {
                    }
                throw;
            }
        }

        /// <summary>
        /// Builds the request line and headers, ending with the blank line. The body must be
        /// written after this returns.
        /// </summary>
        private void SendRequest(HttpMethod method, string path, Dictionary<string, string> args, bool emptyBody, Stream output,
                                 bool chunked, long contentLength = 0)
        {
            var escapingWriter = new EscapingWriter(output);
            switch (method)
            {
                case HttpMethod.Get:
                    escapingWriter.Quote("GET");
                    break;
                case HttpMethod.Post:
                    escapingWriter.Quote("POST");
                    break;
                default:
                    throw new ApplicationException("Illegal HTTP method");
            }
            escapingWriter.Quote(" ");
            escapingWriter.Quote(path);
            // The first pair gets '?' and later pairs get '&', so {a:1, b:2} gives "?a=1&b=2".
            // Empty args add nothing after the path.
            var sep = '?';
            foreach(var p in args)
            {
                escapingWriter.Quote(sep);
                sep = '&';
                // Keys and values go through Write, while the path and separators go through
                // Quote.
                escapingWriter.Write(p.Key);
                escapingWriter.Quote('=');
                escapingWriter.Write(p.Value);
            }
            escapingWriter.Quote(HttpVersion + CRLF);
            escapingWriter.Quote("Host: " + _host);
            // Port 8080 yields "Host: name:8080", while port 80 yields just the name.
            if (IpEndPoint.Port != 80)
                escapingWriter.Quote(":" + IpEndPoint.Port);
            escapingWriter.Quote(CRLF);
            // Both User and Password must be non-null. "user:pass" is encoded with
            // Encoding.Default and then Base64.
            if (User != null && Password != null)
            {
                var encodedUserPassword =
                    Convert.ToBase64String(Encoding.Default.GetBytes(User + ":" + Password));
                escapingWriter.Quote("Authorization: Basic " + encodedUserPassword);
                escapingWriter.Quote(CRLF);
            }
            if (HttpMethod.Post == method)
            {
                // An empty body takes precedence over chunked. A POST with a body that is not
                // chunked gets its length.
                if (emptyBody)
                {
                    escapingWriter.Quote("Content-Length: 0");
                    escapingWriter.Quote(CRLF);
                }
                else if (chunked)
                {
                    escapingWriter.Quote("Transfer-Encoding: chunked");
                    escapingWriter.Quote(CRLF);
                }
                else
                {
                    escapingWriter.Quote("Content-Length: " + contentLength);
                    escapingWriter.Quote(CRLF);
                }
            }
            // The empty line ends the header block. The flush pushes the BufferedStream before any
            // body is written.
            escapingWriter.Quote(CRLF);
            escapingWriter.Flush();
        }

        /// <summary>
        /// Only Flush is called, because disposing the StreamWriter would also close the target
        /// stream. A null body writes nothing.
        /// </summary>
        private static void SendBody(TextReader body, Stream stream)
        {
            if (body == null)
                return;
            // Character bodies are encoded as UTF-8, with no byte order mark, and sent without
            // chunking.
            TextWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
            // The body is copied in 1024-character blocks until Read returns 0.
            var buffer = new char[1024];
            int count;
            while ((count = body.Read(buffer, 0, buffer.Length)) > 0)
                writer.Write(buffer, 0, count);
            writer.Flush();
        }

        /// <summary>
        /// Reads a body that is not sent chunked into memory, so that its length is known for the
        /// Content-Length header.
        /// </summary>
        private static Stream Buffered(Stream body)
        {
            // Null passes through so callers can still signal an empty body.
            if (body == null)
                return null;
            var buffer = new MemoryStream();
            // For example, a 3000-byte body is copied as 1024, 1024 and 952 bytes, then the
            // rewound MemoryStream reports Length 3000.
            SendBody(body, buffer, false);
            buffer.Position = 0;
            return buffer;
        }

        private static void SendBody(Stream body, Stream stream, bool chunked)
        {
            if (body == null)
                return;
            // The chunking wrapper frames each write. Its End call writes the closing part of the
            // chunked body.
            if (chunked)
                stream = new ChunkedTransferCodingOutputStream(stream);
            var buffer = new byte[1024];
            int count;
            while ((count = body.Read(buffer, 0, buffer.Length)) > 0)
            {
                stream.Write(buffer, 0, count);
            }
            // Non-chunked output is only flushed, so the stream stays open for the response.
            if (chunked)
                ((ChunkedTransferCodingOutputStream)stream).End();
            else
                stream.Flush();
        }

        /// <summary>
        /// Returns the body stream only for 2xx codes. Every other code reads the body, closes the
        /// socket stream and throws.
        /// </summary>
        private Stream ProcessResponse(Stream socketStream)
        {
            // Uses the CR LF CR LF sequence that ends an HTTP header block. The status line and
            // headers are read through this reader, while bodies are read from socketStream.
            var termInputStream = new TerminatedInputStream(socketStream, new byte[] {13, 10, 13, 10});
            var resultReader = new StreamReader(termInputStream, Encoding.GetEncoding(ServerCharset));
            string line = resultReader.ReadLine();
            // A null first line means the stream ended before any status line arrived.
            if (line == null)
                throw new IOException("Lost connection with target <" + IpEndPoint.Address + ":" + IpEndPoint.Port+ ">");
            Match m = StatusLinePattern.Match(line);
            if (!m.Success)
            {
                socketStream.Close();
                throw new ProtocolException("Invalid HTTP status line: " + line);
            }
            string status = m.Groups[1].Value;
            // -1 means no Content-Length was seen and the body is not chunked. ResultStream then
            // hands back the raw stream, which is read until the peer closes it.
            int contentLength = -1;
            // Group 1 starts with three digits, so status[0] always exists.
            switch (status[0])
            {
                case '2':
                    contentLength = SkipHeaders(resultReader);
                    return ResultStream(socketStream, contentLength);
                case '3':
                    // Headers are scanned by hand here to pick up Location as well as the body
                    // framing.
                    string location = null;
                    for (line = resultReader.ReadLine(); !string.IsNullOrEmpty(line); line = resultReader.ReadLine())
                    {
                        if (location == null)
                        {
                            m = LocationPattern.Match(line);
                            if (m.Success)
                                location = m.Groups[1].Value;
                        }
                        // Only the first Content-Length counts. A chunked header sets Chunked,
                        // which the -1 check then keeps, so chunked wins in either order.
                        if (contentLength == -1)
                        {
                            m = ContentLengthPattern.Match(line);
                            if (m.Success)
                                contentLength = Int32.Parse(m.Groups[1].Value);
                        }
                        if (ChunkedPattern.IsMatch(line))
                            contentLength = Chunked;
                    }
                    // The redirect body is drained before RedirectException carries the status and
                    // the first Location value, which is null if none was sent.
                    ExhaustBody(ResultStream(socketStream, contentLength));
                    socketStream.Close();
                    throw new RedirectException(status, location);
                case '4':
                    contentLength = SkipHeaders(resultReader);
                    // The trimmed body text, or null if it is blank, goes into the exception.
                    var explanationBody = GobbleBody(ResultReader(socketStream, contentLength));
                    socketStream.Close();
                    throw new BadRequestException(status, explanationBody);
                case '5':
                    contentLength = SkipHeaders(resultReader);
                    var errorBody = GobbleBody(ResultReader(socketStream, contentLength));
                    socketStream.Close();
                    throw new BadServerException(status, errorBody);
                default:
                    // Headers are not parsed here and contentLength stays -1, so the text is read
                    // from the socket stream until it ends.
                    var body = GobbleBody(ResultReader(socketStream, contentLength));
                    socketStream.Close();
                    throw new UnrecognizedStatusException(status, body);
            }
        }

        /// <summary>
        /// Returns null for an empty or all-whitespace body. Otherwise it keeps everything from the
        /// first non-blank character, so "\n  Not found" gives "Not found".
        /// </summary>
        private static string GobbleBody(TextReader r)
        {
            var c = r.Read();
            while (c >= 0 && " \n\r\t".IndexOf((char)c) >= 0)
                c = r.Read();
            if (c < 0)
                return null;
            var b = new StringBuilder();
            while (c >= 0)
            {
                b.Append((char)c);
                // A SocketException in mid-body is treated as end of input, keeping the text
                // already read.
                try
                {
                    c = r.Read();
                }
                catch (SocketException)
                {
                    c = -1;
                }
            }
            r.Close();
            return b.ToString();
        }

        /// <summary>
        /// Reads up to the blank line. It returns the first Content-Length, Chunked if any
        /// Transfer-Encoding line names chunked, or -1 if neither appears.
        /// </summary>
        private static int SkipHeaders(TextReader r)
        {
            int contentLength = -1;
            while (true)
            {
                string line = r.ReadLine();
                if (string.IsNullOrEmpty(line))
                    break;
                if (contentLength == -1)
                {
                    Match m = ContentLengthPattern.Match(line);
                    if (m.Success)
                        contentLength = Int32.Parse(m.Groups[1].Value);
                }
                // Checked on every line, so chunked framing overrides a Content-Length seen
                // earlier.
                if (ChunkedPattern.IsMatch(line))
                    contentLength = Chunked;
            }
            return contentLength;
        }

        private static Stream ResultStream(Stream socketStream, int contentLength)
        {
            // A chunked body ends with its last chunk. A non-negative length caps reads at that many
            // bytes. For example, 0 gives an immediately empty body.
            if (contentLength == Chunked)
                return new ChunkedTransferCodingInputStream(socketStream);
            // For example, -1 hands back the raw stream, while 12 limits reads to 12 bytes.
            return contentLength < 0 ? socketStream : new LimitedInputStream(socketStream, contentLength);
        }

        private static StreamReader ResultReader(Stream socketStream, int contentLength)
        {
            return new StreamReader(ResultStream(socketStream, contentLength), Encoding.GetEncoding(ServerCharset));
        }

        //# Make sure that the stream we return to the client has no remaining unread data
        private static void ExhaustBody(Stream stream)
        {
            // Reads one byte at a time until -1. For a raw stream with no length, that means
            // waiting until the peer closes.
            for (var i = stream.ReadByte(); i >= 0; i = stream.ReadByte()) {}
        }
    }
}
