/*
 * Looks up an HTTP header's value by its name.
 */
namespace Valnovo.ESales.Connector
{
    interface Headers
    {
        string Get(string headerName);
    }
}
