/*
 * Cursor over a string: Read advances and returns one character, and Peek looks ahead without
 * moving. Both return -1 past the end.
 */
using System;

namespace Valnovo.ESales.Connector
{

    class JsonReader
    {
        public string Content { get; private set; }
        public int Position { get; private set; }


        public JsonReader(string s)
        {
            Content = s;
            // Starts before index 0, so the first Read returns Content[0]. An empty string gives
            // -1 at once.
            Position = -1;
        }


        public int Read()
        {
            if (Position >= Content.Length - 1)
                return -1;

            Position += 1;
            return Content[Position];
        }

        public int Peek()
        {
            if (Position + 1 > Content.Length - 1)
                return -1;

            return Content[Position + 1];
        }

        public void GoToPosition(int position)
        {
            // GoToPosition(-1) puts the cursor back before the first character.
            if (position > Content.Length - 1)
                throw new IndexOutOfRangeException("Position is larger than length of string");

            Position = position;
        }

    }

}
