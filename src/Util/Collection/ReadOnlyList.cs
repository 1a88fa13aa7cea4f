using System.Collections.Generic;

namespace Valnovo.Util.Collection
{
    /// <summary>
    /// A read-only view of a list; changes to the list show through it.
    /// </summary>
    public class ReadOnlyList<T> : System.Collections.ObjectModel.ReadOnlyCollection<T>
    {
        public ReadOnlyList(IList<T> list) : base(list)
        {
        }
    }
}
