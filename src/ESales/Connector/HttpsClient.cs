/*
 * Sends GET and POST requests over HTTPS with HttpWebRequest, adding Basic authentication built
 * from credentials given at construction. Send has CreateRequest build the URL, headers, timeouts
 * and body length. Get or Post then sets the method, Post streams the body, and HttpResponseHelper
 * turns the reply into a Response or an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector {
internal class HttpsClient : IHttpClient {
  private static readonly HttpRequestHelper RequestHelper = new HttpRequestHelper("Cloud");
  private readonly string _host;
  private readonly int _port;
  private readonly string _authorization;
  private readonly bool _ignoreCertificates;

  /// <summary>
  /// Credentials are joined as "user:password", encoded as UTF-8 without a byte order mark, and
  /// Base64-encoded once. User "a" with password "b" gives "Basic YTpi".
  /// </summary>
  public HttpsClient(string host, int port, string user, string password, bool ignoreCertificates) {
    _host = host;
    _port = port;
    _ignoreCertificates = ignoreCertificates;
    // Base64 encode the credentials
    _authorization = "Basic " + Convert.ToBase64String(new UTF8Encoding(false).GetBytes(string.Format("{0}:{1}", user, password)));
  }

  public Response Send(Request request) {
    var body = request.Body;
    // A body length of -1 passes through to CreateRequest, which then sends the body chunked.
    var wr = CreateRequest(request.Path, request.Arguments, request.CustomHeaders, body == null ? 0 : body.Length(), request.Compression);
    var t = request.Timeout;
    // Timeout covers the whole wait for a response, so it gets the connect and read times added
    // together. Read 5000 and connect 2000 give 7000 ms, while ReadWriteTimeout limits each stream
    // read or write to 5000.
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
    // SendBody closes the request stream before GetResponse, which completes the upload.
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
    if (encodedArgs != null) {
      requestString = requestString + "?" + encodedArgs;
    }

    HttpRequestHelper.ValidateRequestLength(requestString, 65519);

    var request = (System.Net.HttpWebRequest) System.Net.WebRequest.Create(requestString);
    // With no proxy set, the request connects directly and ignores any system proxy.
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
    // With write buffering off, HttpWebRequest needs a known ContentLength or chunked sending, so
    // a length of -1 switches on SendChunked.
    request.AllowWriteStreamBuffering = false;
    if (bodyLength >= 0) {
      request.ContentLength = bodyLength;
    } else {
      request.SendChunked = true;
    }
    return request;
  }

  /// <summary>
  /// A null body still closes the empty request stream, so the request can complete.
  /// </summary>
  private static void SendBody(IInputSource body, System.IO.Stream requestStream) {
    if (requestStream == null) {
      throw new ArgumentNullException("requestStream");
    }
    if (body == null) {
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
