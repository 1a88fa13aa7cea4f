/*
 * Turns the reply to an HttpWebRequest into a Response, or into the same redirect, bad request,
 * bad server and unrecognized-status exceptions that the raw-socket client throws. The request is
 * given to the constructor and is sent when GetResponse is called.
 */
using System;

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
        // HttpWebRequest throws a WebException with ProtocolError for non-success statuses. The
        // response inside it is recovered so the status can be handled below, and any other
        // failure is rethrown.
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
      // A 404 with description Not Found gives "404 Not Found" and class 4. A 1xx status falls to
      // the default case.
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
