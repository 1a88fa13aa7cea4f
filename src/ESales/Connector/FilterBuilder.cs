/*
 * Builds filter expression trees through static factory methods and renders them as query text.
 * Composite nodes (AND, OR, NOT) hold child filters, while atoms render attribute matches, prefix
 * matches, ranges, the fixed UNIVERSE and EMPTY keywords, or raw caller text. Rendering walks the
 * tree through AppendFilterString into one StringBuilder, and each parent decides from the child's
 * type and IsAtom whether to wrap it in parentheses. Attribute names and values pass through
 * shared escape helpers so their separator characters cannot be misread. And and Or drop null
 * operands first and return a lone remaining operand unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Valnovo.ESales.Connector
{
    public static class FilterBuilder
    {
        private const string AND = "AND";
        private const string OR = "OR";
        private const string NOT = "NOT";
        private const string UNIVERSE = "UNIVERSE";
        private const string EMPTY = "EMPTY";

        /// <summary>
        /// Composites report IsAtom false, so NOT and any other caller checking IsAtom wraps them
        /// in parentheses.
        /// </summary>
        internal abstract class Composit : Filter
        {
            internal override bool IsAtom()
            {
                return false;
            }
        }

        internal class AndFilter : Composit
        {
            private readonly Filter[] _filters;

            /// <summary>
            /// Only the first two entries are checked for null; a null further along is skipped at
            /// render time by AppendWithAnd. The public And factory has already removed nulls
            /// before reaching here.
            /// </summary>
            internal AndFilter(Filter[] filters)
            {
                if (filters.Length < 2 || filters[0] == null || filters[1] == null) {
                    throw new InvalidFilterException("Illegal filter specification, AND needs at least 2 operands");
                }
                _filters = filters;
            }

            /// <summary>
            /// Renders operands joined by " AND ". For example And(Attribute("a","1"), Or(x, y))
            /// produces a:'1' AND (x OR y), where the OR child gets parentheses from Append.
            /// </summary>
            internal override StringBuilder AppendFilterString(StringBuilder buffer)
            {
                Append(buffer, _filters[0]);
                for (int i = 1; i < _filters.Length; i++) {
                    AppendWithAnd(buffer, _filters[i]);
                }
                return buffer;
            }

            private static void Append(StringBuilder buffer, Filter f)
            {
                // Only OR children and non-atomic raw strings are wrapped; a nested AND renders
                // flat because a AND (b AND c) means the same as a AND b AND c, and atoms and NOT
                // bind tightly enough without parentheses.
                var parentheses = f is OrFilter || f is StringFilter && !f.IsAtom();
                if (parentheses) {
                    buffer.Append('(');
                }
                f.AppendFilterString(buffer);
                if (parentheses) {
                    buffer.Append(')');
                }
            }

            private static void AppendWithAnd(StringBuilder buffer, Filter f)
            {
                // A null operand writes nothing, not even the separator, so no dangling " AND "
                // appears.
                if (f == null) {
                    return;
                }
                buffer.Append(' ').Append(AND).Append(' ');
                Append(buffer, f);
            }
        }

        internal class OrFilter : Composit
        {
            private readonly Filter[] _filters;

            internal OrFilter(Filter[] filters)
            {
                // Same rule as AndFilter: only the first two slots are checked, and later nulls
                // are skipped during rendering.
                if (filters.Length < 2 || filters[0] == null || filters[1] == null) {
                    throw new InvalidFilterException("Illegal filter specification, OR needs at least 2 operands");
                }

                _filters = filters;
            }

            internal override StringBuilder AppendFilterString(StringBuilder buffer)
            {
                Append(buffer, _filters[0]);
                for (int i = 1; i < _filters.Length; i++) {
                    AppendWithOr(buffer, _filters[i]);
                }
                return buffer;
            }

            private static void Append(StringBuilder buffer, Filter f)
            {
                // Mirror of the AND case: AND children are wrapped so that a OR (b AND c) keeps
                // its grouping; nested OR renders flat.
                var parentheses = f is AndFilter || f is StringFilter && !f.IsAtom();
                if (parentheses) {
                    buffer.Append('(');
                }
                f.AppendFilterString(buffer);
                if (parentheses) {
                    buffer.Append(')');
                }
            }

            private static void AppendWithOr(StringBuilder buffer, Filter f)
            {
                if (f == null) {
                    return;
                }
                buffer.Append(' ').Append(OR).Append(' ');
                Append(buffer, f);
            }
        }

        internal class NotFilter : Composit
        {
            private readonly Filter _filter;

            internal NotFilter(Filter filter)
            {
                if (filter == null) {
                    throw new InvalidFilterException("Illegal filter specification, no filter specified");
                }
                _filter = filter;
            }

            /// <summary>
            /// Non-atomic operands are parenthesized: Not(And(a, b)) gives NOT (a AND b),
            /// Not(Universe()) gives NOT UNIVERSE, and Not(Not(x)) gives NOT (NOT x) because
            /// NotFilter is a composite.
            /// </summary>
            internal override StringBuilder AppendFilterString(StringBuilder buffer)
            {
                buffer.Append(NOT).Append(' ');
                if (!_filter.IsAtom()) {
                    buffer.Append('(');
                    _filter.AppendFilterString(buffer);
                    return buffer.Append(')');
                }
                return _filter.AppendFilterString(buffer);
            }
        }

        internal abstract class Atom : Filter
        {
            internal override bool IsAtom()
            {
                return true;
            }
        }

        internal class UniverseFilter : Atom
        {
            internal override StringBuilder AppendFilterString(StringBuilder buffer)
            {
                return buffer.Append(UNIVERSE);
            }
        }

        internal class EmptyFilter : Atom
        {
            internal override StringBuilder AppendFilterString(StringBuilder buffer)
            {
                return buffer.Append(EMPTY);
            }
        }

        /// <summary>
        /// Raw filter text is emitted verbatim with no escaping; _isAtom alone tells parent nodes
        /// whether the text needs parentheses.
        /// </summary>
        internal class StringFilter : Filter
        {
            private readonly string _filter;
            private readonly bool _isAtom;

            internal StringFilter(string filter, bool isAtom)
            {
                if (filter == null) {
                    throw new InvalidFilterException("Illegal filter specification, no filter specified");
                }
                _filter = filter;
                _isAtom = isAtom;
            }

            internal override StringBuilder AppendFilterString(StringBuilder buffer)
            {
                buffer.Append(_filter);
                return buffer;
            }

            internal override bool IsAtom()
            {
                return _isAtom;
            }
        }

        /// <summary>
        /// Construction rejects a null or empty attribute list, a null value, and any null or empty
        /// attribute name; an empty value string is accepted and renders as ''.
        /// </summary>
        internal class AttributeFilter : Atom
        {
            private readonly string[] _attributes;
            private readonly string _value;

            internal AttributeFilter(string[] attributes, string value)
            {
                if (attributes == null || attributes.Length == 0) {
                    throw new InvalidFilterException("Illegal filter specification, no attributes specified");
                }
                if (value == null) {
                    throw new InvalidFilterException("Illegal filter specification, no value specified");
                }
                foreach (var attribute in attributes) {
                    if (attribute == null) {
                        throw new InvalidFilterException("Illegal filter specification, null attributes not allowed");
                    }
                    if (attribute.Length == 0) {
                        throw new InvalidFilterException("Illegal filter specification, empty attributes not allowed");
                    }
                }
                _attributes = attributes;
                _value = value;
            }

            /// <summary>
            /// For example names {"brand","maker"} with value it's render as brand,maker:'it\'s'.
            /// </summary>
            internal override StringBuilder AppendFilterString(StringBuilder buffer)
            {
                AppendAttributes(buffer, _attributes, false);
                AppendValue(buffer, _value);
                return buffer;
            }
        }

        /// <summary>
        /// Same validation as AttributeFilter; the only rendering difference is the '*' marker
        /// written after the attribute names.
        /// </summary>
        internal class IncrementalFilter : Atom
        {
            private readonly string[] _attributes;
            private readonly string _value;

            internal IncrementalFilter(string[] attributes, string value)
            {
                if (attributes == null || attributes.Length == 0) {
                    throw new InvalidFilterException("Illegal filter specification, no attributes specified");
                }
                if (value == null) {
                    throw new InvalidFilterException("Illegal filter specification, no value specified");
                }
                foreach (string attribute in attributes) {
                    if (attribute == null) {
                        throw new InvalidFilterException("Illegal filter specification, null attributes not allowed");
                    }
                    if (attribute.Length == 0) {
                        throw new InvalidFilterException("Illegal filter specification, empty attributes not allowed");
                    }
                }
                _attributes = attributes;
                _value = value;
            }

            internal override StringBuilder AppendFilterString(StringBuilder buffer)
            {
                // For example Incremental("title", "ab") renders as title*:'ab'.
                AppendAttributes(buffer, _attributes, true);
                AppendValue(buffer, _value);
                return buffer;
            }
        }

        /// <summary>
        /// Accepts the same attribute checks as AttributeFilter plus non-null from and to values;
        /// the two flags choose inclusive or exclusive ends.
        /// </summary>
        internal class RangeFilter : Atom
        {
            private readonly string[] _attributes;
            private readonly string _from;
            private readonly string _to;
            private readonly bool _fromInc;
            private readonly bool _toInc;

            internal RangeFilter(string[] attributes, string from, string to, bool fromInc, bool toInc)
            {
                if (attributes == null || attributes.Length == 0) {
                    throw new InvalidFilterException("Illegal filter specification, no attributes specified");
                }
                if (from == null) {
                    throw new InvalidFilterException("Illegal filter specification, no from value specified");
                }
                if (to == null) {
                    throw new InvalidFilterException("Illegal filter specification, no to value specified");
                }
                foreach (var attribute in attributes) {
                    if (attribute == null) {
                        throw new InvalidFilterException("Illegal filter specification, null attributes not allowed");
                    }
                    if (attribute.Length == 0) {
                        throw new InvalidFilterException("Illegal filter specification, empty attributes not allowed");
                    }
                }
                _attributes = attributes;
                _from = from;
                _to = to;
                _fromInc = fromInc;
                _toInc = toInc;
            }

            internal override StringBuilder AppendFilterString(StringBuilder buffer)
            {
                AppendAttributes(buffer, _attributes, false);
                AppendRange(buffer);
                return buffer;
            }

            private void AppendRange(StringBuilder buffer)
            {
                // Square brackets mark inclusive ends and round brackets exclusive ones:
                // Range("price","10","20") with the default flags renders as price:['10','20').
                buffer.Append(_fromInc ? '[' : '(');
                AppendValue(buffer, _from);
                buffer.Append(',');
                AppendValue(buffer, _to);
                buffer.Append(_toInc ? ']' : ')');
            }
        }

        /// <summary>
        /// Shared instances returned by Universe and Empty; these atoms hold no fields, so one
        /// instance can serve every caller.
        /// </summary>
        private static readonly Filter UNIVERSEFilter = new UniverseFilter();
        private static readonly Filter EMPTYFilter = new EmptyFilter();

        public static Filter And(Filter f1, Filter f2)
        {
            return And(ToArray(f1, f2));
        }

        public static Filter And(params Filter[] operands)
        {
            // Nulls are removed before counting, so And(a, null) returns a itself and And(null,
            // null) throws.
            operands = RemoveNullOperands(operands);
            if (operands.Length == 0) {
                throw new InvalidFilterException("Illegal filter specification, AND needs at least 1 valid operand");
            }
            if (operands.Length == 1) {
                return operands[0];
            }
            return new AndFilter(operands);
        }

        public static Filter Or(Filter f1, Filter f2)
        {
           return Or(ToArray(f1, f2));
        }

        public static Filter Or(params Filter[] operands)
        {
            // Same null handling as And: zero remaining operands throw, one is returned as is, two
            // or more become an OrFilter.
            operands = RemoveNullOperands(operands);
            if (operands.Length == 0) {
                throw new InvalidFilterException("Illegal filter specification, OR needs at least 1 valid operand");
            }
            if (operands.Length == 1) {
                return operands[0];
            }
            return new OrFilter(operands);
        }

        private static Filter[] ToArray(Filter o1, Filter o2)
        {
            return new []{o1, o2};
        }

        /// <summary>
        /// Always returns a new array, and a null params array yields an empty one, which the
        /// callers then reject.
        /// </summary>
        private static Filter[] RemoveNullOperands(params Filter[] operands)
        {
            var operandsWithNulls = new List<Filter>();
            if (operands != null) {
                foreach (Filter operand in operands) {
                    if (operand != null) {
                        operandsWithNulls.Add(operand);
                    }
                }
            }
            return operandsWithNulls.ToArray();
        }

        public static Filter Not(Filter operand)
        {
            // A null operand is rejected by the NotFilter constructor with InvalidFilterException.
            return new NotFilter(operand);
        }

        public static Filter Attribute(string[] attributes, string value)
        {
            return new AttributeFilter(attributes, value);
        }

        public static Filter Attribute(string attribute, string value)
        {
            return Attribute(new[] {attribute}, value);
        }

        public static Filter FromString(string filter, bool needsParentheses)
        {
            // The flag is inverted: needsParentheses true makes the filter non-atomic, so AND, OR
            // and NOT will wrap it.
            return new StringFilter(filter, !needsParentheses);
        }

        public static Filter FromString(string filter)
        {
            // Defaults to needing parentheses, which is the safer choice when the text may contain
            // its own operators.
            return FromString(filter, true);
        }

        public static Filter Incremental(string[] attributes, string value)
        {
            return new IncrementalFilter(attributes, value);
        }

        public static Filter Incremental(string attribute, string value)
        {
            return Incremental(new[]{attribute}, value);
        }

        public static Filter Range(string[] attributes, string from, string to)
        {
            // Defaults include the from value and exclude the to value.
            return Range(attributes, from, to, true, false);
        }

        public static Filter Range(string attribute, string from, string to)
        {
            return Range(new[]{attribute}, from, to, true, false);
        }

        public static Filter Range(string[] attributes, string from, string to, bool fromInc, bool toInc)
        {
            return new RangeFilter(attributes, from, to, fromInc, toInc);
        }

        public static Filter Range(string attribute, string from, string to, bool fromInc, bool toInc)
        {
            return Range(new[] {attribute}, from, to, fromInc, toInc);
        }

        public static Filter Universe()
        {
            return UNIVERSEFilter;
        }

        public static Filter Empty()
        {
            return EMPTYFilter;
        }

        /// <summary>
        /// Expects at least one attribute, which every constructor guarantees; names are
        /// comma-separated, '*' marks incremental matching, and a colon ends the attribute part.
        /// </summary>
        private static void AppendAttributes(StringBuilder buffer, IList<string> attributes, bool incremental)
        {
            EscapeAttribute(buffer, attributes[0]);
            for (int i = 1, n = attributes.Count; i < n; i++) {
                buffer.Append(',');
                EscapeAttribute(buffer, attributes[i]);
            }
            if (incremental) {
                buffer.Append('*');
            }
            buffer.Append(':');
        }

        private static void EscapeAttribute(StringBuilder buffer, IEnumerable<char> attribute)
        {
            // Comma, colon and backslash are prefixed with a backslash because they act as
            // separators in the attribute part: "a:b" becomes a\:b.
            foreach (char c in attribute) {
                switch (c) {
                    case ',':
                    case ':':
                    case '\\': {
                        buffer.Append('\\');
                        break;
                    }
                }
                buffer.Append(c);
            }
        }

        private static void AppendValue(StringBuilder buffer, IEnumerable<char> value)
        {
            // Values are always single-quoted, so the quotes delimit them regardless of content.
            buffer.Append('\'');
            EscapeValue(buffer, value);
            buffer.Append('\'');
        }

        private static void EscapeValue(StringBuilder buffer, IEnumerable<char> value)
        {
            foreach (char c in value) {
                // Only the single quote and backslash are escaped here; commas and colons pass
                // through unchanged inside the quotes.
                switch (c) {
                    case '\'':
                    case '\\': {
                        buffer.Append('\\');
                        break;
                    }
                }
                buffer.Append(c);
            }
        }
    }
}
