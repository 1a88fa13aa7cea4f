/*
 * Carries one request's settings as read-only properties set once by the internal constructor:
 * method, path, timeout, query arguments, extra headers, body source and compression. Balanced
 * only wraps a LoadBalancer in a new BalancedConnectorClient.
 */
using System.Collections.Generic;
using Valnovo.Util.Http;

namespace Valnovo.ESales.Connector {
class Request {
  /// <summary>
  /// Omitted arguments, headers and body stay null rather than empty, and compression defaults to
  /// None.
  /// </summary>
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
