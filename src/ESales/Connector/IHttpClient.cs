/*
 * Sends a Request, returns its Response, and reports host and port.
 */
namespace Valnovo.ESales.Connector
{

    interface IHttpClient
    {
        Response Send(Request request);

        string GetHost();

        int GetPort();
    }
}
