/*
 * The two HTTP request methods available here: Get and Post.
 */
namespace Valnovo.ESales.Connector
{

    enum HttpMethod
    {
        Get,
        Post
    }
}
