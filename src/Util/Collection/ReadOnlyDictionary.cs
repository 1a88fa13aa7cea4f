using System.Collections.Generic;

namespace Valnovo.Util.Collection
{
    /// <summary>
    /// A read-only view of a dictionary; changes to the dictionary show through it.
    /// </summary>
    public class ReadOnlyDictionary<K, V> : System.Collections.ObjectModel.ReadOnlyDictionary<K, V>
    {
        public ReadOnlyDictionary(IDictionary<K, V> dictionary) : base(dictionary)
        {
        }
    }
}
