/*
 * Extends a string-to-string dictionary so any object can be added. The object is stored as its
 * ToString() text, or as null when the object is null.
 */
using System;
using System.Collections.Generic;

namespace Valnovo.ESales.Connector
{
    public class ArgMap : Dictionary<String, String>
    {
        public void Add(String key, Object value)
        {
            String stringValue = value == null ? null : value.ToString();
            base.Add(key, stringValue);
        }

        public void SafeAdd(String key, Object value)
        {
            // Removing first makes SafeAdd overwrite an existing key where Add would throw on the
            // duplicate.
            this.Remove(key);
            this.Add(key, value);
        }
    }
}
