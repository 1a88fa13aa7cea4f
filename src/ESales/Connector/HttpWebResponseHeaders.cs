/*
 * Serves response headers by name from a WebHeaderCollection; a header that is absent gives null.
 */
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
