/*
 * Immutable element path stored as a chain from the last element back to the root, with each node
 * caching its length. Paths order, test equality and print through their slash-joined text, so two
 * chains with the same text are equal whatever objects their elements are.
 */
using System;
using System.Text;

namespace Valnovo.Util.Xml
{
    public class Path : IComparable<Path>
    {
        private readonly Path _parent;
        private readonly object _elem;
        private readonly int _length;

        /// <summary>
        /// Splits at the last '/' and recurses on the left part, so "a/b/c" becomes ((a)/b)/c with
        /// length 3. Empty text, a trailing slash, a leading slash, or an empty segment as in
        /// "a//b" all reach an empty or slash-ended part and throw.
        /// </summary>
        public static Path Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new IllegalArgumentException("Illegal path: " + text);
            }

            int lastDelim = text.LastIndexOf('/');
            if (lastDelim == -1)
            {
                return new Path(text);
            }
            if (lastDelim == text.Length - 1)
            {
                throw new IllegalArgumentException("Illegal path: " + text);
            }
            return new Path(Parse(text.Substring(0, lastDelim)), text.Substring(lastDelim + 1));
        }

        public Path(object elem) : this(null, elem)
        {
        }

        public Path(Path parent, object elem)
        {
            _parent = parent;
            _elem = elem;
            _length = (_parent != null ? parent.Length : 0) + 1;
        }

        public Path Parent
        {
            get { return _parent; }
        }

        public bool HasParent
        {
            get { return Parent != null; }
        }

        public object Element
        {
            get { return _elem; }
        }

        public int Length
        {
            get { return _length; }
        }

        /// <summary>
        /// Walks up the parents until the length is at most the requested one; a length of at least
        /// Length returns this path itself.
        /// </summary>
        public Path Prefix(int length)
        {
            if (Length > length)
            {
                return _parent.Prefix(length);
            }
            return this;
        }

        /// <summary>
        /// Rebuilds the last elements of this path as a fresh chain of at most the given length; for
        /// "a/b/c", Suffix(2) is "b/c".
        /// </summary>
        public Path Suffix(int length)
        {
            // A request of 1 or less, or a path of length 1, produces just this element; asking
            // for more than Length copies the whole path.
            if (length > 1 && Length > 1)
            {
                return new Path(_parent.Suffix(length - 1), _elem);
            }
            return new Path(_elem);

        }

        /// <summary>
        /// Compares elements with Equals, walking backwards from the ends of both paths.
        /// </summary>
        public bool EndsWith(Path suffix)
        {
            if (suffix.Length > Length)
            {
                return false;
            }
            if (suffix.Length == 1)
            {
                return suffix.Element.Equals(Element);
            }
            return suffix.Element.Equals(Element) && Parent.EndsWith(suffix.Parent);
        }

        public bool StartsWith(Path prefix)
        {
            return prefix.Length <= Length &&
                   Prefix(prefix.Length).Equals(prefix);
        }

        public StringBuilder WriteTo(StringBuilder sb)
        {
            if (HasParent)
            {
                Parent.WriteTo(sb).Append('/');
            }
            return sb.Append(Element);
        }

        /// <summary>
        /// Culture-sensitive string comparison of the slash-joined forms, so ordering follows the
        /// text, not the depth.
        /// </summary>
        public int CompareTo(Path other)
        {
            return ToString().CompareTo(other.ToString());
        }

        public override int GetHashCode()
        {
            // Multiplies the element hashes along the chain, wrapping on overflow.
            return _elem.GetHashCode() * (_parent != null ? _parent.GetHashCode() : 1);
        }

        public override bool Equals(object obj)
        {
            return obj is Path && CompareTo((Path)obj) == 0;
        }

        public override string ToString()
        {
            return WriteTo(new StringBuilder()).ToString();
        }
    }
}
