/*
 * Sends HTTP/1.1 GET and POST requests over a raw TCP socket to one IPv4 address found when the
 * client is built, and turns each reply into a Response or an exception. Every request opens a
 * fresh socket. Send picks Get or Post, which open the socket, write the request line and headers
 * through SendRequest, stream any POST body through SendBody, and hand the socket stream to
 * ProcessResponse. ProcessResponse reads the status line and headers, wraps the body in chunked,
 * length-limited and gzip decoding as ReadHeaders reports, and either returns it on 2xx or reads
 * it into an exception. If sending or reading fails, the socket is closed and the exception is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector {

internal class HttpClient : IHttpClient {
  /// <summary>
  /// Matches a status line such as "HTTP/1.1 404 Not Found". Group 1 captures "404 Not Found", and
  /// its first digit later picks the outcome. Spc needs at least one space between the parts, with
  /// any tabs or extra spaces around it.
  /// </summary>
  private static readonly System.Text.RegularExpressions.Regex StatusLinePattern = new System.Text.RegularExpressions.Regex("HTTP/\\d+\\.\\d+" + Spc + "(\\d\\d\\d" + Spc + ".*)");
  private static readonly System.Text.RegularExpressions.Regex LocationPattern = new System.Text.RegularExpressions.Regex("Location[ \t]*:[ \t]*([^ \t]+)[ \t]*");
  private static readonly System.Text.RegularExpressions.Regex ContentLengthPattern = new System.Text.RegularExpressions.Regex("Content-Length[ \t]*:[ \t]*(\\d+)[ \t]*");
  /// <summary>
  /// The leading space lets this follow the path and query directly on the request line.
  /// </summary>
  private const string HttpVersion = " HTTP/1.1";
  private const string Crlf = "\r\n";
  private const string Spc = "[ \t]* [ \t]*";
  /// <summary>
  /// One helper is shared by all instances, so the user agent string labelled "OnPrem" is built
  /// only once.
  /// </summary>
  private static readonly HttpRequestHelper RequestHelper = new HttpRequestHelper("OnPrem");
  private readonly string _host;
  private readonly int _port;
  private readonly System.Net.IPEndPoint _ipEndPoint;

  /// <summary>
  /// Resolves host through DNS only once and keeps the first IPv4 address, and every later request
  /// connects to that address. A host with no IPv4 address throws ArgumentException. The name
  /// itself is kept for the Host header.
  /// </summary>
  public HttpClient(string host, int port) {
    _host = host;
    _port = port;
    _ipEndPoint = System.Net.Dns.GetHostAddresses(host)
      .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
      .Select(a => new System.Net.IPEndPoint(a, port))
      .FirstOrDefault();
    if (_ipEndPoint == null) {
      throw new ArgumentException("Unable to find remote host: " + host);
    }
  }

  /// <summary>
  /// Get passes on neither Body nor Compression. Any method other than GET or POST throws
  /// ApplicationException.
  /// </summary>
  public Response Send(Request request) {
    switch (request.Method) {
      case HttpMethod.Get:
        return Get(request.Path, request.Arguments, request.CustomHeaders, request.Timeout.Read, request.Timeout.Connect);
      case HttpMethod.Post:
        return Post(request.Path, request.Arguments, request.CustomHeaders, request.Body, request.Timeout.Read,
                    request.Timeout.Connect, request.Compression);
    }

    throw new ApplicationException("Illegal HTTP method");
  }

  private Response Get(string path, IEnumerable<KeyValuePair<string, string>> args,
    IEnumerable<KeyValuePair<string, string>> customHeaders, int timeout, int connectTimeout) {
    // The socket is owned by socketStream, so closing that stream also closes the socket. Requests
    // are written through the BufferedStream, while the response is read from the unbuffered
    // socketStream.
    var socket = OpenSocket(timeout, connectTimeout);
    var socketStream = SocketStream(socket);
    var bufferedStream = new System.IO.BufferedStream(socketStream);
    try {
      SendRequest(HttpMethod.Get, path, args, customHeaders, bufferedStream, 0);
      // On success the socket stays open, because the returned Response reads its body from it.
      return ProcessResponse(socketStream);
    }catch(Exception e){
      try{
        socket.Close();
      }catch(Exception){
      }
      throw e;
    }
  }

  private Response Post(string path, IEnumerable<KeyValuePair<string, string>> args,
    IEnumerable<KeyValuePair<string, string>> customHeaders, IInputSource body, int timeout, int connectTimeout, CompressionMode mode) {
    var socket = OpenSocket(timeout, connectTimeout);
    var socketStream = SocketStream(socket);
    // A length of -1 from the body means it is unknown. SendRequest then sends a chunked
    // Transfer-Encoding header, and SendBody writes the body in chunks.
    var bodyLength = body == null ? 0 : body.Length();
    var bufferedStream = new System.IO.BufferedStream(socketStream);

    //Add header information to make gzip transfer work.
    if (mode == CompressionMode.Gzip || mode == CompressionMode.PreCompressedGzip) {
      // The caller's headers are copied into a new list, so adding Content-Encoding never changes
      // their collection. The key check is case-sensitive, and a Content-Encoding header the
      // caller already gave is kept as it is.
      var headers = customHeaders != null ? customHeaders.ToList() : new List<KeyValuePair<string, string>>();

      if (!headers.Any(h => h.Key.Equals("Content-Encoding"))) {
        headers.Add(new KeyValuePair<string, string>("Content-Encoding","gzip"));
      }
      customHeaders = headers;
    }

    try{
      SendRequest(HttpMethod.Post, path, args, customHeaders, bufferedStream, bodyLength);
      SendBody(body, bufferedStream, bodyLength == -1);
      return ProcessResponse(socketStream);
    }catch(Exception e){
      try{
        socket.Close();
      }catch(Exception){
      }
      throw e;
    }
  }

  /// <summary>
  /// Replaces an unknown length (-1) with the stream's own Length when the stream can report one. A
  /// stream that throws keeps -1, and any other given length is returned unchanged. Example: -1
  /// with a 300-byte memory stream gives 300.
  /// </summary>
  internal static long TryGetBodyLength(System.IO.Stream body, int bodyLength) {
    if (bodyLength == -1) {
      try {
        return body.Length;
      } catch {
        return bodyLength;
      }
    } else {
      return bodyLength;
    }
  }

  private static System.Net.Sockets.Socket CreateSocket() {
    return new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
  }
  
  private static System.IO.Stream SocketStream(System.Net.Sockets.Socket socket) {
    // Passing true makes the stream own the socket, so closing the stream closes the socket too.
    return new System.Net.Sockets.NetworkStream(socket, true);
  }

  /// <summary>
  /// Both timeouts are in milliseconds. NoDelay turns off Nagle's algorithm so that small header
  /// writes leave at once.
  /// </summary>
  private System.Net.Sockets.Socket OpenSocket(int timeout, int connectTimeout) {
    var socket = CreateSocket();
    socket.NoDelay = true;
    socket.ReceiveTimeout = timeout;
    socket.SendTimeout = timeout;
    socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, 1);
    // The connect runs asynchronously so the wait on its handle can be cut off after
    // connectTimeout. If the wait runs out, the socket is closed and IOException is thrown.
    var handle = socket.BeginConnect(_ipEndPoint, null, socket);
    if (handle.AsyncWaitHandle.WaitOne(connectTimeout)) {
      return socket;
    }
    try {
      socket.Close();
    } catch (System.IO.IOException) {
      // Since its not connected anyway, no socket can be closed
    }
    throw new System.IO.IOException( "Connect to " + _ipEndPoint + " timed out");
  }

  /// <summary>
  /// Writes, for example, "POST /notify?a=1 HTTP/1.1", then Host, the length header for POST,
  /// User-Agent, Accept-Encoding, the custom headers and a blank line.
  /// </summary>
  private void SendRequest(HttpMethod method, string path, IEnumerable<KeyValuePair<string, string>> args,
    IEnumerable<KeyValuePair<string, string>> customHeaders, System.IO.Stream output, long bodyLength) {
    var writer = new Valnovo.Util.Http.EscapingWriter(output);

    switch (method) {
      case HttpMethod.Get:
        writer.Quote("GET");
        break;
      case HttpMethod.Post:
        writer.Quote("POST");
        break;
      default:
        throw new System.ApplicationException("Illegal HTTP method");
    }

    writer.Quote(" ");
    writer.Quote(path);

    // Null args, or args whose values are all null, give no query string and no "?".
    var encodedArgs = HttpRequestHelper.QueryArgs(args);
    if (!string.IsNullOrEmpty(encodedArgs)) {
      // This limit checks only the encoded query, not the path.
      HttpRequestHelper.ValidateRequestLength(encodedArgs, 1047552);
      writer.Quote("?");
      writer.Quote(encodedArgs);
    }

    writer.Quote(HttpVersion + Crlf);

    // The Host header carries the host name given to the constructor, so that a server hosting
    // several sites by name answers for this one. The port is added only when it differs from 80.
    writer.Quote("Host: " + _host);
    if (_ipEndPoint.Port != 80) {
      writer.Quote(":" + _ipEndPoint.Port);
    }

    writer.Quote(Crlf);

    // Only POST gets a length header. A bodyLength of 120 gives "Content-Length: 120", and -1
    // gives chunked transfer encoding. GET writes neither.
    if (HttpMethod.Post == method) {

      if (output == null) {
        writer.Quote("Content-Length: 0");
        writer.Quote(Crlf);
      } else if (bodyLength >= 0) {
        writer.Quote("Content-Length: ");
        writer.Quote(bodyLength.ToString());
        writer.Quote(Crlf);
      } else {
        writer.Quote("Transfer-Encoding: chunked");
        writer.Quote(Crlf);
      }
    }

    writer.Quote("User-Agent: " + RequestHelper.UserAgent);
    writer.Quote(Crlf);

    // Because gzip is offered here, ReadHeaders watches Content-Encoding and ResultStream may add
    // a GZipStream.
    writer.Quote("Accept-Encoding: gzip");
    writer.Quote(Crlf);

    // Custom headers come after the fixed ones with no checks, so a name that repeats a fixed
    // header is sent twice.
    if (customHeaders != null) {
      foreach (var headerField in customHeaders) {
        writer.Quote(headerField.Key + ": " + headerField.Value);
        writer.Quote(Crlf);
      }
    }

    // The empty line ends the header block. Flush then pushes the buffered bytes to the socket
    // before any body is written or the response is read.
    writer.Quote(Crlf);
    writer.Flush();
  }

  /// <summary>
  /// The body goes through the same BufferedStream as the headers. The plain path needs Flush to
  /// push the buffered bytes out, while the chunked path calls End on the wrapper instead.
  /// </summary>
  private static void SendBody(IInputSource body, System.IO.Stream stream, bool chunked) {
    if (body == null) {
      return;
    }
    if (chunked) {
      stream = new Valnovo.Util.Http.ChunkedTransferCodingOutputStream(stream);
    }
    body.SendTo(stream);
    if (chunked) {
      ((Valnovo.Util.Http.ChunkedTransferCodingOutputStream)stream).End();
    } else {
      stream.Flush();
    }
  }

  private Response ProcessResponse(System.IO.Stream socketStream) {
    // The reader sees the socket through a stream given the CRLF CRLF sequence that ends a header
    // block. So the status line and headers are read as UTF-8 text, while ResultStream later reads
    // the body from socketStream itself.
    var reader = new System.IO.StreamReader(new Valnovo.Util.Http.TerminatedInputStream(socketStream, new[]{(byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n'}), System.Text.Encoding.UTF8);

     //
    // Status line
    // 
    var statusLine = reader.ReadLine();
    // Null means the stream ended before any line arrived: the server closed the connection
    // without answering.
    if (statusLine == null) {
      // Lost connection.
      throw new System.IO.IOException("Lost connection with target <" + _ipEndPoint.Address + ":" + _ipEndPoint.Port + ">");
    }

    var match = StatusLinePattern.Match(statusLine);
    if (!match.Success) {
      socketStream.Close();
      throw new Valnovo.Util.Http.ProtocolException("Invalid HTTP status line: " + statusLine);
    }

    // For example "200 OK", which is also what the exceptions below carry.
    var statusCode = match.Groups[1].Value;

    //
    // Headers
    // 
    var headerScanResult = ReadHeaders(reader);

    var resultStream = ResultStream(socketStream, headerScanResult);

    // Only 2xx returns. Every other class reads or drains the body, closes the connection and
    // throws: 3xx carries the Location header, and the others carry the body text.
    switch (statusCode[0]) {
      // 2xx : Successful.
      case '2':
        return new Response(resultStream);

      // 
      // 3xx : Redirection.
      // 
      case '3':
        ExhaustBody(resultStream);
        socketStream.Close();
        throw new Valnovo.Util.Http.RedirectException(statusCode, headerScanResult.Location);

        // 4xx : Client error.
      case '4':
        // Read whole <body> to get it into exception
        var badReqBodystr = GobbleBody(resultStream);
        socketStream.Close();
        throw new Valnovo.Util.Http.BadRequestException(statusCode, badReqBodystr);
        // 5xx : Server error.
      case '5':
        // Read whole <body> to get it into exception
        var badServBodystr = GobbleBody(resultStream);
        socketStream.Close();
        throw new Valnovo.Util.Http.BadServerException(statusCode, badServBodystr);
        // other
      default:
        // Read whole <body> to get it into exception
        var bodystr = GobbleBody(resultStream);
        socketStream.Close();
        throw new Valnovo.Util.Http.UnrecognizedStatusException(statusCode, bodystr);
    }
  }

  /// <summary>
  /// Reads the rest of the body as UTF-8 text for an exception message. Leading spaces, tabs and
  /// line breaks are skipped, and a body that is empty or only whitespace gives null. A
  /// SocketException while reading ends the text at that point instead of failing.
  /// </summary>
  private static string GobbleBody(System.IO.Stream stream) {
    System.IO.TextReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
    var body_char = reader.Read();
    while (body_char >= 0 && " \n\r\t".IndexOf((char)body_char) >= 0) {
      body_char = reader.Read();
    }

    if (body_char < 0) {
      return null;
    }
    var builder = new System.Text.StringBuilder();
    while (body_char >= 0) {
      builder.Append((char)body_char);
      try{
        body_char = reader.Read();
      }catch(System.Net.Sockets.SocketException){
        body_char = -1;
      }
    }
    reader.Close();
    return builder.ToString();
  }

  // Since headers do not have fixed order, capture the ones we need here.
  internal static HeaderScanResult ReadHeaders(System.IO.TextReader r) {
    // Reads lines until a blank line or the end of the stream. The first Location and the first
    // Content-Length seen are kept. Gzip is set once any Content-Encoding contains "gzip", and
    // chunked once any Transfer-Encoding contains "chunked". A ContentLength of -1 means none was
    // seen.
    var contentLength = -1;
    string location = null;
    var gzip = false;
    var chunked = false;

    while (true) {
      var line = r.ReadLine();
      if (string.IsNullOrEmpty(line)) {
        break; // we're done!
      }

      String value;

      if (location == null && TryMatchHeader(line, "Location", out value)) {
        location = value;
      }

      if (contentLength == -1 && TryMatchHeader(line, "Content-Length", out value)) {
        // int.Parse throws FormatException for a value that is not a number and OverflowException
        // above int.MaxValue, and that ends the request.
        contentLength = int.Parse(value);
      }

      if (!gzip && TryMatchHeader(line, "Content-Encoding", out value)) {
        if (value.Contains("gzip")) {
          gzip = true;
        }
      }

      if (!chunked && TryMatchHeader(line, "Transfer-Encoding", out value)) {
        chunked = value.Contains("chunked");
      }
    }
    return new HeaderScanResult(contentLength, location, gzip, chunked);
  }

  internal class HeaderScanResult {
    public HeaderScanResult(int contentLength, string loc, bool gzipEncoding, bool chunked) {
      ContentLength = contentLength;
      Location = loc;
      GzipEncoding = gzipEncoding;
      Chunked = chunked;
    }

    public int ContentLength { get; }

    public string Location { get; }

    public bool GzipEncoding { get; }

    public bool Chunked { get; }
  }

  internal static bool TryMatchHeader(string s, string headerName, out string headerValue) {
    var splitted = s.Split(new char[] { ':' }, 2);
    if (splitted.Length == 2 && splitted[0].Trim().Equals(headerName, System.StringComparison.InvariantCultureIgnoreCase)) {
      headerValue = splitted[1].Trim();
      return true;
    }

    headerValue = null;
    return false;
  }

  private static System.IO.Stream ResultStream(System.IO.Stream socketStream, HeaderScanResult headers) {
    // A chunked body ends with its last chunk. Otherwise a value of -1 means no Content-Length was
    // seen, and the body then runs until the connection closes.
    if (headers.Chunked) {
      socketStream = new Valnovo.Util.Http.ChunkedTransferCodingInputStream(socketStream);
    } else if (headers.ContentLength >= 0) {
      socketStream = new Valnovo.Util.Http.LimitedInputStream(socketStream, headers.ContentLength);
    }

    // Gzip decoding wraps the stream last, so it works on bytes already freed of chunk framing or
    // cut off at Content-Length.
    if (headers.GzipEncoding) {
      socketStream = new System.IO.Compression.GZipStream(socketStream, System.IO.Compression.CompressionMode.Decompress);
    }
    return socketStream;
  }

  private static void ExhaustBody(System.IO.Stream stream) {
    // Read all, so that we can reuse socket for next request
    for (var c = stream.ReadByte(); c >= 0; c = stream.ReadByte()) { }
  }

  public string GetHost() {
    return _host;
  }
  public int GetPort() {
    return _port;
  }
}
}
