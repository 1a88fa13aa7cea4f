/*
 * Abstract base for filter expressions: each subclass writes its text into a shared StringBuilder,
 * and ToString renders into a fresh one. The internal constructor limits subclasses to this
 * assembly.
 */
using System.Text;

namespace Valnovo.ESales.Connector
{
    public abstract class Filter
    {
        internal abstract bool IsAtom();

        internal abstract StringBuilder AppendFilterString(StringBuilder buffer);

        internal Filter()
        {
        }

        public override string ToString()
        {
            return AppendFilterString(new StringBuilder()).ToString();
        }
    }
}
