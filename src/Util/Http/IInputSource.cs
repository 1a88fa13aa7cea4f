/*
 * A request body source that writes itself out, rewinds, and reports its length.
 */
using System.IO;

namespace Valnovo.Util.Http
{
    public interface IInputSource
    {
        void SendTo(Stream stream);
        bool Rewind();
        long Length();
    }
}
