/*
 * Compression modes an HTTP body can use: None, PreCompressedGzip or Gzip.
 */
namespace Valnovo.Util.Http
{
    public enum CompressionMode
    {
        None,
        PreCompressedGzip,
        Gzip
    }
}
