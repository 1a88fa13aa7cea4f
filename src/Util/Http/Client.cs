/*
 * Abstract base for the HTTP clients. It holds the user and password settings and per-operation
 * timeouts in milliseconds, and declares the get, post and put operations that subclasses
 * implement, with answers returned as streams or readers. Timeouts default to 2 s for connecting,
 * 3 s for get, post and put, 60 s for long gets and 120 s for very long gets.
 */
using System.Collections.Generic;
using System.IO;

namespace Valnovo.Util.Http
{
    /// <summary>
    /// Base of the HTTP clients: the requests they send, the credentials and the timeouts in
    /// milliseconds.
    /// </summary>
    internal abstract class Client
    {
        public string User { get; set; }
        public string Password { get; set; }

        public int ConnectionTimeout { get; set; } = 2000;
        public int GetTimeout { get; set; } = 3000;
        public int LongGetTimeout { get; set; } = 60000;
        public int VeryLongGetTimeout { get; set; } = 120000;
        public int PostTimeout { get; set; } = 3000;
        public int PutTimeout { get; set; } = 3000;

        public abstract TextReader GetChars(string path, Dictionary<string, string> args);
        public abstract Stream GetBytes(string path, Dictionary<string, string> args);
        public abstract Stream GetLongBytes(string path, Dictionary<string, string> args);
        public abstract Stream GetVeryLongBytes(string path, Dictionary<string, string> args);
        public abstract void PostBytes(string path, Dictionary<string, string> args, Stream body);
        /// <summary>
        /// The added flag asks for a chunked body. The shorter overload leaves that choice to the
        /// subclass.
        /// </summary>
        public abstract void PostBytes(string path, Dictionary<string, string> args, Stream body, bool chunked);
        public abstract Stream PostAndGetBytes(string path, Dictionary<string, string> args, Stream body);
        public abstract void PostChars(string path, Dictionary<string, string> args, TextReader body);
        public abstract void Put(string path, Dictionary<string, string> args);
    }
}
