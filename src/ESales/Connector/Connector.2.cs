using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector {

internal class HttpClient : IHttpClient {
  private static readonly System.Text.RegularExpressions.Regex StatusLinePattern = new System.Text.RegularExpressions.Regex("HTTP/\\d+\\.\\d+" + Spc + "(\\d\\d\\d" + Spc + ".*)");
  private static readonly System.Text.RegularExpressions.Regex LocationPattern = new System.Text.RegularExpressions.Regex("Location[ \t]*:[ \t]*([^ \t]+)[ \t]*");
  private static readonly System.Text.RegularExpressions.Regex ContentLengthPattern = new System.Text.RegularExpressions.Regex("Content-Length[ \t]*:[ \t]*(\\d+)[ \t]*");
  private const string HttpVersion = " HTTP/1.1";
  private const string Crlf = "\r\n";
  private const string Spc = "[ \t]* [ \t]*";
  private static readonly HttpRequestHelper RequestHelper = new HttpRequestHelper("OnPrem");
  private readonly string _host;
  private readonly int _port;
  private readonly System.Net.IPEndPoint _ipEndPoint;

  public HttpClient(string host, int port) {
    _host = host;
    _port = port;
    // Only IPv4 addresses are used, and the first one found is fixed for the life of the client,
    // so DNS changes are not picked up.
    _ipEndPoint = System.Net.Dns.GetHostAddresses(host)
      .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
      .Select(a => new System.Net.IPEndPoint(a, port))
      .FirstOrDefault();
    if (_ipEndPoint == null) {
      throw new ArgumentException("Unable to find remote host: " + host);
    }
  }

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
    var socket = OpenSocket(timeout, connectTimeout);
    var socketStream = SocketStream(socket);
    var bufferedStream = new System.IO.BufferedStream(socketStream);
    try {
      SendRequest(HttpMethod.Get, path, args, customHeaders, bufferedStream, 0);
      // The response is read from the raw socket stream, not from the buffered stream, which is
      // used only for writing.
      return ProcessResponse(socketStream);
    }catch(Exception e){
      try{
        socket.Close();
      }catch(Exception){
      }
      // Rethrowing with "throw e" resets the stack trace to this method.
      throw e;
    }
  }

  private Response Post(string path, IEnumerable<KeyValuePair<string, string>> args,
    IEnumerable<KeyValuePair<string, string>> customHeaders, IInputSource body, int timeout, int connectTimeout, CompressionMode mode) {
    var socket = OpenSocket(timeout, connectTimeout);
    var socketStream = SocketStream(socket);
    // A body length of -1 means the length is unknown. SendRequest then writes chunked transfer
    // encoding, and SendBody wraps the stream in chunks.
    var bodyLength = body == null ? 0 : body.Length();
    var bufferedStream = new System.IO.BufferedStream(socketStream);

    //Add header information to make gzip transfer work.
    if (mode == CompressionMode.Gzip || mode == CompressionMode.PreCompressedGzip) {
      // The caller's header sequence is copied into a new list, so the gzip header is added to
      // this copy only. The key test is case-sensitive, so "content-encoding" would not stop a
      // second header being added.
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
    return new System.Net.Sockets.NetworkStream(socket, true);
  }

  private System.Net.Sockets.Socket OpenSocket(int timeout, int connectTimeout) {
    var socket = CreateSocket();
    socket.NoDelay = true;
    socket.ReceiveTimeout = timeout;
    socket.SendTimeout = timeout;
    socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, 1);
    // The connect is asynchronous only so that it can be bounded by connectTimeout; the timeouts
    // set above apply to later sends and receives.
    var handle = socket.BeginConnect(_ipEndPoint, null, socket);
    // If the wait elapses before the connect completes, the socket is closed and an IOException
    // reports the timeout.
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

    var encodedArgs = HttpRequestHelper.QueryArgs(args);
    if (!string.IsNullOrEmpty(encodedArgs)) {
      // Only the encoded query string is limited here, to 1047552 characters; the path is not
      // counted.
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

    if (HttpMethod.Post == method) {

      // Output is never null here, so this branch does not run. A missing body reaches the branch
      // below with length 0.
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

    writer.Quote("Accept-Encoding: gzip");
    writer.Quote(Crlf);

    if (customHeaders != null) {
      foreach (var headerField in customHeaders) {
        writer.Quote(headerField.Key + ": " + headerField.Value);
        writer.Quote(Crlf);
      }
    }

    writer.Quote(Crlf);
    writer.Flush();
  }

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
    // The reader is bounded by the blank line that ends the headers, so the StreamReader's own
    // read-ahead buffer cannot consume body bytes. The body is then read straight from
    // socketStream.
    var reader = new System.IO.StreamReader(new Valnovo.Util.Http.TerminatedInputStream(socketStream, new[]{(byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n'}), System.Text.Encoding.UTF8);

     //
    // Status line
    // 
    var statusLine = reader.ReadLine();
    if (statusLine == null) {
      // Lost connection.
      throw new System.IO.IOException("Lost connection with target <" + _ipEndPoint.Address + ":" + _ipEndPoint.Port + ">");
    }

    var match = StatusLinePattern.Match(statusLine);
    if (!match.Success) {
      socketStream.Close();
      throw new Valnovo.Util.Http.ProtocolException("Invalid HTTP status line: " + statusLine);
    }

    // The group holds the three-digit code plus the reason phrase, for example "404 Not Found".
    // Only its first character selects the status class below.
    var statusCode = match.Groups[1].Value;

    //
    // Headers
    // 
    var headerScanResult = ReadHeaders(reader);

    // The stream must be wrapped after the headers are consumed. It is limited to Content-Length
    // before gzip is applied, because Content-Length counts the compressed bytes on the wire.
    var resultStream = ResultStream(socketStream, headerScanResult);

    switch (statusCode[0]) {
      // 2xx : Successful.
      case '2':
        return new Response(resultStream);

      // 
      // 3xx : Redirection.
      // 
      case '3':
        // The redirect body is read to its end before the socket is closed. With no Content-Length
        // and no gzip, this read runs until the peer closes the connection.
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

  private static string GobbleBody(System.IO.Stream stream) {
    System.IO.TextReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
    var body_char = reader.Read();
    // Leading whitespace is skipped, so a body made only of whitespace, or an empty body, is
    // reported as null rather than as an empty string.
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
    var contentLength = -1;
    string location = null;
    var gzip = false;
    var chunked = false;

    while (true) {
      var line = r.ReadLine();
      // Both an empty line and the end of the stream end the header block. A connection that
      // closes mid-headers therefore behaves as if the headers were complete.
      if (string.IsNullOrEmpty(line)) {
        break; // we're done!
      }

      String value;

      // Only the first occurrence of each header is kept; later duplicate Location or
      // Content-Length lines are ignored.
      if (location == null && TryMatchHeader(line, "Location", out value)) {
        location = value;
      }

      if (contentLength == -1 && TryMatchHeader(line, "Content-Length", out value)) {
        // A non-numeric value, or one above int.MaxValue, throws a FormatException or an
        // OverflowException from here.
        contentLength = int.Parse(value);
      }

      if (!gzip && TryMatchHeader(line, "Content-Encoding", out value)) {
        // This is a substring test, so a value such as "x-gzip" or a list that contains gzip also
        // switches on decompression.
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
    // The line is split only at the first colon, so values that contain colons, such as URLs in
    // Location, stay whole.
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
namespace Valnovo.ESales.Connector {
internal class HttpsClient : IHttpClient {
  private static readonly HttpRequestHelper RequestHelper = new HttpRequestHelper("Cloud");
  private readonly string _host;
  private readonly int _port;
  private readonly string _authorization;
  private readonly bool _ignoreCertificates;

  public HttpsClient(string host, int port, string user, string password, bool ignoreCertificates) {
    _host = host;
    _port = port;
    _ignoreCertificates = ignoreCertificates;
    // Base64 encode the credentials
    _authorization = "Basic " + Convert.ToBase64String(new UTF8Encoding(false).GetBytes(string.Format("{0}:{1}", user, password)));
  }

  public Response Send(Request request) {
    var body = request.Body;
    var wr = CreateRequest(request.Path, request.Arguments, request.CustomHeaders, body == null ? 0 : body.Length(), request.Compression);
    var t = request.Timeout;
    // The overall timeout is the sum of connect and read, because HttpWebRequest has no separate
    // connect timeout; ReadWriteTimeout limits each stream operation.
    wr.Timeout = t.Read + t.Connect;
    wr.ReadWriteTimeout = t.Read;

    switch (request.Method) {
      case HttpMethod.Get:
        return Get(wr);
      case HttpMethod.Post:
        return Post(wr, body);
      default:
        throw new System.ApplicationException("Illegal HTTP method");
    }
  }

  private static Response Post(System.Net.HttpWebRequest request, IInputSource body) {
    request.Method = "POST";
    SendBody(body, request.GetRequestStream());
    var responseHelper = new HttpResponseHelper(request);
    return responseHelper.GetResponse();
  }

  private static Response Get(System.Net.HttpWebRequest request) {
    request.Method = "GET";
    var responseHelper = new HttpResponseHelper(request);
    return responseHelper.GetResponse();
  }

  private System.Net.HttpWebRequest CreateRequest(string path, IEnumerable<KeyValuePair<string, string>> args,
                                                  IEnumerable<KeyValuePair<string, string>> customHeaders, long bodyLength, 
                                                  CompressionMode mode) {
    var requestString = string.Format("https://{0}:{1}{2}", _host, _port, path);
    var encodedArgs = HttpRequestHelper.QueryArgs(args);
    // Unlike the socket client, this tests only for null, so an empty query string still appends
    // "?". The 65519-character limit covers the whole URL.
    if (encodedArgs != null) {
      requestString = requestString + "?" + encodedArgs;
    }

    HttpRequestHelper.ValidateRequestLength(requestString, 65519);

    var request = (System.Net.HttpWebRequest) System.Net.WebRequest.Create(requestString);
    // Clearing the proxy means requests never go through the system proxy.
    request.Proxy = null;
    // Only this cluster's requests skip the certificate check, never other connections of the process.
    if (_ignoreCertificates) {
      request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
    }
    request.Headers.Add("Authorization", _authorization);

    if (customHeaders != null) {
      foreach (var pair in customHeaders) {
        request.Headers.Add(pair.Key, pair.Value);
      }
    }

    if (mode == CompressionMode.Gzip || mode == CompressionMode.PreCompressedGzip) {
      request.Headers.Add("Content-Encoding", "gzip");
    }

    request.UserAgent = RequestHelper.UserAgent;
    request.AutomaticDecompression = System.Net.DecompressionMethods.GZip;
    // Write buffering is turned off, so ContentLength or SendChunked must be set before
    // GetRequestStream is called. A declared length has to match the number of bytes actually
    // written.
    request.AllowWriteStreamBuffering = false;
    if (bodyLength >= 0) {
      request.ContentLength = bodyLength;
    } else {
      request.SendChunked = true;
    }
    return request;
  }

  private static void SendBody(IInputSource body, System.IO.Stream requestStream) {
    if (requestStream == null) {
      throw new ArgumentNullException("requestStream");
    }
    if (body == null) {
      // The request stream is closed even for an empty body, which completes the request before
      // the response is read.
      requestStream.Close();
      return;
    }
    body.SendTo(requestStream);
    requestStream.Flush();
    requestStream.Close();
  }
  public string GetHost() {
    return _host;
  }
  public int GetPort() {
    return _port;
  }
}
}
namespace Valnovo.ESales.Connector {
public class JavaScriptNotifier {
  private JavaScriptNotifier() {
  }

  /// <summary>
  /// This method is deprecated due to severe security issues.
  /// It is strongly recommended not to allow client side property notifications, these should be made server side.
  /// </summary>
  [Obsolete("This method is deprecated due to severe security issues. It is strongly recommended not to allow client side property notifications, these should be made server side.")]
  public static void Notify(Connector connector, string sessionKey, string id, string type, string ticket, string propertyName, string propertyValue, string productKey, string rating) {
    var args = new ArgMap();
    args["id"] = id;
    args["ticket"] = ticket;
    args["name"] = propertyName;
    args["value"] = propertyValue;
    args["product_key"] = productKey;
    args["rating"] = rating;
    args["session_key"] = sessionKey;

    // The type names the child path under root, and the args are sent with no extra properties.
    connector._cluster.Notify(Path.Root.Child(type).ToString(), args, null);
  }

  public static void Notify(Connector connector, string sessionKey, string id, string type, string ticket, string productKey, string rating) {
    var args = new ArgMap();
    args["id"] = id;
    args["ticket"] = ticket;
    args["product_key"] = productKey;
    args["rating"] = rating;
    args["session_key"] = sessionKey;

    connector._cluster.Notify(Path.Root.Child(type).ToString(), args, null);
  }

  public static void NotifyWithProperties(Connector connector, string sessionKey, string customerKey, string market, string id, string type, string ticket, string productKey, string rating) {
    var args = new ArgMap();
    args["id"] = id;
    args["ticket"] = ticket;
    args["product_key"] = productKey;
    args["rating"] = rating;
    args["session_key"] = sessionKey;

    var properties = new ArgMap();
    properties["eSales-customer_key"] = customerKey;
    properties["eSales-market"] = market;

    connector._cluster.Notify(Path.Root.Child(type).ToString(), args, properties);
  }
}
}
namespace Valnovo.ESales.Connector {
internal class LoadBalancerPermutator : ILoadBalancerPermutator {
  public IEnumerable<BlockableClient> Permutation(IEnumerable<BlockableClient> source, int seed) {
    var sha1 = SHA1.Create();

    // Orders nodes by the SHA-1 of host bytes, port bytes and seed bytes, so the same seed always
    // gives the same order for the same set of nodes, while a different seed gives a different but
    // equally repeatable order. The hash is compared as unsigned bytes, first byte first.
    return source.OrderBy(c => sha1.ComputeHash((Encoding.ASCII.GetBytes(c.Client.GetHost()).Concat(BitConverter.GetBytes(c.Client.GetPort()))).Concat(BitConverter.GetBytes(seed)).ToArray()), new ByteArrayComparer());
  }

  /// <summary>
  /// Compares two byte arrays for ascending order.
  /// </summary>
  private class ByteArrayComparer : IComparer<byte[]> {
    public int Compare(byte[] x, byte[] y) {
      var minLength = Math.Min(x.Length, y.Length);
      for (var i = 0; i < minLength; i++) {
        if (x[i] != y[i]) {
          // Bytes are unsigned, so the difference stays between -255 and 255 and cannot overflow;
          // a 0x10 byte sorts before 0xF0.
          return x[i] - y[i];
        }
      }
      // SHA-1 hashes all have the same 20-byte length, so in practice this only returns 0 for
      // equal hashes; the length tiebreak makes shorter prefixes sort first.
      return x.Length - y.Length;
    }
  }
}
}
namespace Valnovo.ESales.Connector {

class MissingSubpanelException : Exception
{
  public MissingSubpanelException() : base() { }
  public MissingSubpanelException (string message) : base(message) { }
}
}

namespace Valnovo.ESales.Connector {
/// <summary>
/// This class is deprecated, use Valnovo.Util.Java.IllegalArgumentException instead.
/// </summary>
[Obsolete("This class is obsolete, please use Valnovo.Util.Java.IllegalArgumentException instead.")]
public class IllegalArgumentException : Exception {

	internal IllegalArgumentException(string message) : base(message) {
	}
}
}
namespace Valnovo.ESales.Connector {
/// <summary>
/// This class is deprecated, use Valnovo.Util.Java.IllegalStateException instead.
/// </summary>
[Obsolete("This class is obsolete, please use Valnovo.Util.Java.IllegalStateException instead.")]
public class IllegalStateException : Exception {

	internal IllegalStateException(string message) : base(message) {
	}

}
}

namespace Valnovo.ESales.Connector {
  internal class HttpResponseHelper {
    private readonly System.Net.HttpWebRequest _request;

    //
    // Initialization methods
    // 

    public HttpResponseHelper(System.Net.HttpWebRequest request) {
      if (request == null) {
        throw new ArgumentNullException("request");
      }

      _request = request;
    }

    public Response GetResponse() {
      System.Net.HttpWebResponse response;
      System.IO.Stream stream;
      try {
        response = (System.Net.HttpWebResponse)_request.GetResponse();
      } catch(System.Net.WebException e){
        // Response codes 400, 500, etc count as errors to .NET
        if (e.Response == null || e.Status != System.Net.WebExceptionStatus.ProtocolError) {
          throw;
        }
        response = (System.Net.HttpWebResponse)e.Response;
      }

      if ((stream = response.GetResponseStream()) == null) {
        throw new System.IO.IOException("Lost connection with " + response.Server);
      }
      // This builds the same "code reason" form as the socket client, for example "503 Service
      // Unavailable".
      string statusCode = (int)response.StatusCode+" "+response.StatusDescription;
      int resp_class = (int)response.StatusCode / 100;
      switch (resp_class) {
        // 2xx : Successful.
        case 2: return new Response(stream, new HttpWebResponseHeaders(response.Headers));

        // 
        // 3xx : Redirection.
        // 
        case 3:
          stream.Close();
          throw new Valnovo.Util.Http.RedirectException(statusCode, response.Headers.Get("Location"));

        // 4xx : Client error.
        case 4:
          // Read whole <body> to get it into exception
          using (System.IO.StreamReader body = new System.IO.StreamReader(stream)) {
            string bodystr = body.ReadToEnd();
            throw new Valnovo.Util.Http.BadRequestException(statusCode, bodystr);
          }

        // 5xx : Server error.
        case 5:
          // Read whole <body> to get it into exception
          using (System.IO.StreamReader body = new System.IO.StreamReader(stream)) {
            String bodystr = body.ReadToEnd();
            throw new Valnovo.Util.Http.BadServerException(statusCode, bodystr);
          }

        // other
        default:
          using (System.IO.StreamReader body = new System.IO.StreamReader(stream)) {
            String bodystr = body.ReadToEnd();
            throw new Valnovo.Util.Http.UnrecognizedStatusException(statusCode, bodystr);
          }
      }
    }
  }
}

namespace Valnovo.ESales.Connector {
  internal class HttpWebResponseHeaders : Headers {
    private readonly System.Net.WebHeaderCollection _headers;

    public HttpWebResponseHeaders(System.Net.WebHeaderCollection headers) {
      _headers = headers;
    }

    public string Get(string headerName) {
      return _headers.Get(headerName);
    }
  }
}

namespace Valnovo.ESales.Connector {
class Request {
  internal Request (HttpMethod method, string path, RequestTimeout timeout,
      IDictionary<string, string> arguments = null,
      IDictionary<string, string> customHeaders = null,
      IInputSource body = null,
      CompressionMode compression = CompressionMode.None) {
    Method = method;
    Path = path;
    Timeout = timeout;
    Arguments = arguments;
    CustomHeaders = customHeaders;
    Body = body;
    Compression = compression;
  }

  public static BalancedConnectorClient Balanced(LoadBalancer balancer) {
    return new BalancedConnectorClient(balancer);
  }

  public HttpMethod Method {
    get;
  }

  public string Path{
    get;
  }
  
  public RequestTimeout Timeout {
    get;
  }

  public IDictionary<string, string> Arguments {
    get;
  }

  public IDictionary<string, string> CustomHeaders {
    get;
  }

  public IInputSource Body {
    get;
  }

  public CompressionMode Compression {
    get;
  }
}
}
namespace Valnovo.ESales.Connector {

class RequestTimeout {
  public RequestTimeout(int connect, int read) {
    Connect = connect;
    Read = read;
  }

  public int Connect {
    get;
  }
  public int Read {
    get;
  }

  public RequestTimeout AdjustForAttempt(int attempt) {
    return new RequestTimeout(AttemptTimeout(Connect, attempt), AttemptTimeout(Read, attempt));
  }

  static int AttemptTimeout(int timeout, int attempt) {
    // Each retry adds 33% of the base timeout. With 1000 ms the results are 1000 ms for attempt 0,
    // 1330 ms for attempt 1 and 1660 ms for attempt 2, with the fraction truncated by the cast.
    return (int) ((1 + 0.33D*attempt) * timeout);
  }

  public static RequestTimeout GetShort(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.GetShort);
  }

  public static RequestTimeout GetLong(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.GetLong);
  }

  public static RequestTimeout GetVeryLong(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.GetVeryLong);
  }

  public static RequestTimeout PostShort(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.PostShort);
  }

  public static RequestTimeout PostVeryLong(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.PostVeryLong);
  }

  public static RequestTimeout HealthCheck(Timeouts timeouts) {
    return new RequestTimeout(timeouts.Connection, timeouts.HealthCheck);
  }
}
}
namespace Valnovo.ESales.Connector {

class HttpRequestHelper {
  /// <summary>
  /// Builds the user agent
  /// </summary>
  /// <param name="infrastructure"></param>
  public HttpRequestHelper(String infrastructure) {
    BuildUserAgent(infrastructure);
  }

  public string UserAgent { get; private set; }

  private static string EscapeDataString(string input) {
      var builder = new StringBuilder(input.Length);
      // The input is escaped in slices of at most 2000 characters and then joined. For a
      // 4500-character value the slices are 2000, 2000 and 500. Uri.EscapeDataString works on each
      // slice on its own, so the output is the same as escaping the whole string, as long as no
      // slice boundary falls between the two halves of a surrogate pair.
      for(var index = 0; index < input.Length; index += 2000) {
        var steps = index + 2000 > input.Length ? input.Length - index : 2000;
        builder.Append(Uri.EscapeDataString(input.Substring(index, steps)));
      }
      return builder.ToString();
    }
  /// <summary>
  /// Converts all arguments into an encoded query string.
  /// </summary>
  /// <returns></returns>
  public static string QueryArgs(IEnumerable<KeyValuePair<string, string>> args) {
    if (args == null) {
      return null;
    }
    // An empty key would produce a bare "=value" pair, so it is rejected before any encoding. Any
    // null or empty key fails the whole call, even when its value is null.
    if (args.Any(a => string.IsNullOrEmpty(a.Key))) {
      throw new ArgumentException("Null or empty parameter names are not allowed.");
    }
    // Pairs with a null value are dropped entirely rather than sent as "key=". An empty value is
    // kept and is sent as "key=".
    var encodedArgs = args
      .Where(a => a.Value != null)
      .Select(a => string.Format("{0}={1}", EscapeDataString(a.Key), EscapeDataString(a.Value)))
      .ToArray();
    // An args collection that is empty, or that holds only null values, yields an empty string
    // rather than null. Callers that test for null will still append "?", while the socket client
    // tests with IsNullOrEmpty.
    return string.Join("&", encodedArgs);
    
  }
  public static void ValidateRequestLength(String request, int maxLength = int.MaxValue) {
    request = request ?? "";
    if (request.Length > maxLength) {
      throw new Valnovo.Util.Http.BadRequestException("Request-URI is too long.");
    }
  }

  private void BuildUserAgent(string infrastructure) {
    // Every part goes through SafeGetValue, so a null, blank or failing value becomes "unknown"
    // instead of breaking the agent string.
    var safeInfrastructure = SafeGetValue(() => infrastructure);
    var connectorVersion = GetConnectorVersion();

    var osDescription = SafeGetValue(() => Environment.OSVersion.ToString());
    var osArch = SafeGetValue(() => Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));

    var platform = GetPlatformInfo();

    try
    {
        UserAgent = string.Format("eSalesConnector/{0} ({1}; {2}; {3}) .NET ({4}/{5}; {6})",
      connectorVersion, safeInfrastructure, osDescription, osArch, platform.Info, platform.Version, System.Globalization.CultureInfo.CurrentCulture);
    }
    catch
    {
        // This fallback is used only if formatting itself throws.
        UserAgent = "eSalesConnector/unknown .NET";
    }
  }

  private static string SafeGetValue(Func<string> getter) {
    try {
      var value = (getter() ?? "").Trim();
      return value == "" ? "unknown" : value;
    } catch {
      return "unknown";
    }
  }

  private class Platform {
    public Platform(string version, string info) {
      Version = version;
      Info = info;
    }

    public string Version { get; private set; }

    public string Info { get; private set; }
  }

  private static Platform GetPlatformInfo() {
    string description;
    string version;
    if (TryGetMonoVersion(out description, out version)) {
      return new Platform(version, description);
    }
    return new Platform(SafeGetValue(() => System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion()), "CLR");
  }

  private static bool TryGetMonoVersion(out string description, out string version) {
    try {
      // The Mono.Runtime type exists only under Mono, so on the CLR this returns false and the CLR
      // system version is used instead.
      var type = Type.GetType("Mono.Runtime");
      if (type != null) {
        MethodInfo displayNameMethod = type.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static);
        if (displayNameMethod != null) {
          var displayNameObject = (string) displayNameMethod.Invoke(null, null);
          var displayNameParts = displayNameObject.Split(new[] {" "}, StringSplitOptions.RemoveEmptyEntries);
          if (displayNameParts.Length > 1) {
            // The display name is split at its last space: the last word becomes the version and
            // the rest becomes the description. A single-word name gives the version "unknown".
            version = displayNameParts.Last();
            description = string.Join(" ", displayNameParts.Take(displayNameParts.Length - 1).ToArray());
            return true;
          }
          version = "unknown";
          description = displayNameObject;
          return true;
        }
      }
    } catch {
    }

    description = null;
    version = null;
    return false;
  }

  public static string GetConnectorVersion() {
    // Under a single-file or in-memory load, Location may be empty, and the failure is then
    // reported as "unknown".
    return SafeGetValue(() => System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion);
  }
}
}
