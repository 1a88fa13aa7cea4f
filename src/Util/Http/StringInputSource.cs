/*
 * Serves a string as UTF-8 bytes encoded once up front, so it can be resent freely.
 */
namespace Valnovo.Util.Http
{

    public class StringInputSource : IInputSource
    {
        private byte[] bytes;


        public StringInputSource(string s)
        {
            // Length counts bytes, not characters, so "é" gives 2.
            bytes = System.Text.Encoding.UTF8.GetBytes(s);
        }

        public long Length()
        {
            return bytes.Length;
        }

        public bool Rewind()
        {
            return true;
        }

        public void SendTo(System.IO.Stream stream)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }

}
