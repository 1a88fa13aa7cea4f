using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Valnovo.ESales.Connector.Time
{
    /// <summary>
    /// <para>A period of time of specified length.</para>
    /// </summary>
    public class Duration
    {
        private readonly Dictionary<Unit, int> _elements;

        /// <summary>
        /// <para>Parse a duration from an ISO 8601 duration string.</para>
        /// </summary>
        /// <param name="input">The string to parse. Must follow <code>PnYnMnDTnHnMnS</code>, where <code>n</code> is a whole number.</param>
        public static Duration Parse(string input)
        {
            // The regex drops any other characters, so stray text between tokens is ignored rather
            // than rejected.
            var p = new Regex("\\d+|[PYMWDTHMS]");
            var matches = p.Matches(input);
            if (matches.Count == 0 || !matches[0].Value.Equals("P"))
            {
                throw new Util.Java.IllegalArgumentException("Illegal format for duration. It has to start with P.");
            }

            var isBeforeT = true;
            int? amountOrNull = null;
            var elements = new Dictionary<Unit, int>();

            for (var i = 1; i < matches.Count; i++)
            {
                var currentToken = matches[i].Value;
                // M means months before T and minutes after it; isBeforeT decides which.
                if (currentToken.Equals("Y") && isBeforeT)
                {
                    amountOrNull = AddToDictionary(amountOrNull, Unit.Year, elements);
                }
                else if (currentToken.Equals("M") && isBeforeT)
                {
                    amountOrNull = AddToDictionary(amountOrNull, Unit.Month, elements);
                }
                else if (currentToken.Equals("W") && isBeforeT)
                {
                    amountOrNull = AddToDictionary(amountOrNull, Unit.Week, elements);
                }
                else if (currentToken.Equals("D") && isBeforeT)
                {
                    amountOrNull = AddToDictionary(amountOrNull, Unit.Day, elements);
                }
                else if (currentToken.Equals("T") && isBeforeT)
                {
                    // An amount left without a unit when T is reached is rejected, e.g. "P5T".
                    if (amountOrNull != null)
                    {
                        throw new Util.Java.IllegalArgumentException("Illegal format for duration. Missing unit for amount before T.");
                    }
                    isBeforeT = false;
                }
                else if (currentToken.Equals("H") && !isBeforeT)
                {
                    amountOrNull = AddToDictionary(amountOrNull, Unit.Hour, elements);
                }
                else if (currentToken.Equals("M") && !isBeforeT)
                {
                    amountOrNull = AddToDictionary(amountOrNull, Unit.Minute, elements);
                }
                else if (currentToken.Equals("S") && !isBeforeT)
                {
                    amountOrNull = AddToDictionary(amountOrNull, Unit.Second, elements);
                }
                else
                {
                    try
                    {
                        // A number is kept until its unit follows; a second number in a row
                        // overwrites the first.
                        amountOrNull = int.Parse(currentToken);
                    }
                    catch (FormatException)
                    {
                        throw new Util.Java.IllegalArgumentException("Unexpected token: " + currentToken);
                    }
                }
            }
            // A number left at the end with no unit is silently dropped, e.g. "P1Y5".
            return new Duration(elements);
        }

        private static int? AddToDictionary(int? amount, Unit unit, Dictionary<Unit, int> elements)
        {
            // A unit may appear once, so "P1Y2Y" throws.
            if (elements.ContainsKey(unit))
            {
                throw new Util.Java.IllegalArgumentException("Double specification of " + unit.Symbol + ".");
            }
            else if (amount != null)
            {
                elements[unit] = (int)amount;
            }
            else
            {
                throw new Util.Java.IllegalArgumentException("Amount missing for unit " + unit.Symbol + ".");
            }
            // Returning null clears the pending amount so the next unit needs a new number.
            return null;
        }


        /// <summary>
        /// <para>Creates a duration consisting of a specified amount of the specified unit.</para>
        /// </summary>
        /// <param name="amount">The amount of the specified unit.</param>
        /// <param name="unit">The unit.</param>
        public static Duration Create(int amount, Unit unit)
        {
            return new Duration(new Dictionary<Unit, int> { { unit, amount } });
        }

        /// <summary>
        /// <para>Returns a new duration containing the same amounts as this duration, plus the amounts of the specified duration.</para>
        /// </summary>
        /// <param name="d">The duration to add to this duration.</param>
        /// <returns>The added duration.</returns>
        public Duration Add(Duration d)
        {
	        var newElements = new Dictionary<Unit, int>(_elements);
	        // Units missing from this duration count as zero in the sum.
	        foreach (var unit in d.SortedUnits(false)) {
		        newElements[unit] = Amount(unit) + d.Amount(unit);
	        }
	        return new Duration(newElements);
        }

        private Duration(Dictionary<Unit, int> elements)
        {
            _elements = elements;
        }

        /// <summary>
        /// <para>Returns the amount of a specified unit in this duration.</para>
        /// </summary>
        /// <param name="unit">The unit.</param>
        /// <returns>The amount (possibly zero).</returns>
        public int Amount(Unit unit)
        {
            int amount;
            if (!_elements.TryGetValue(unit, out amount))
            {
                return 0;
            }
            return amount;
        }

        /// <summary>
        /// <para>Creates a time point by moving the specified time point forward by the duration of this object.</para>
        /// </summary>
        /// <param name="t">The time to move forward.</param>
        /// <returns>The new time point.</returns>
        public DateTime Forward(DateTime t)
        {
	        var newT = t;
	        // Larger units are applied first, so one month and one day from January 31 gives the
	        // end of February plus one day.
	        foreach (var unit in SortedUnits(true)) {
		        var amount = _elements[unit];
		        newT = unit.Add(newT, amount);
	        }
	        return newT;
        }

        /// <summary>
        /// <para>Creates a time point by moving the specified time point back by the duration of this object.</para>
        /// </summary>
        /// <param name="t">The time to move back.</param>
        /// <returns>The new time point.</returns>
        public DateTime Back(DateTime t)
        {
	        var newT = t;
	        // Going back applies the smallest units first, the mirror of Forward.
	        foreach (var unit in SortedUnits(false)) {
		        var amount = _elements[unit];
		        newT = unit.Add(newT, -amount);
	        }
	        return newT;
        }

        private List<Unit> SortedUnits(bool descending)
        {
            var units = new List<Unit>(_elements.Keys);
            units.Sort();
            if (descending)
            {
                units.Reverse();
            }
            return units;
        }

        /// <summary>
        /// <para>Gets the smallest unit in this duration, that is, the precision.</para>
        /// </summary>
        /// <returns>The smallest unit.</returns>
        public Unit Precision
        {
            get
            {
                var sortedUnits = new List<Unit>(_elements.Keys);
                sortedUnits.Sort();
                // Throws when the duration has no units, e.g. one parsed from "P".
                return sortedUnits[0];
            }
        }

        /// <summary>
        /// Hash and equality compare amounts per unit, so an absent unit equals an explicit zero,
        /// and "P0D" equals "PT0S".
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            foreach (var unit in Unit.All)
            {
                hash = hash * 31 + Amount(unit);
            }
            return hash;
        }

        public override bool Equals(object obj)
        {
            if (obj is Duration)
            {
                var d = (Duration) obj;
                bool areEqual = true;
                foreach (var unit in Unit.All)
                {
                    areEqual = areEqual && d.Amount(unit) == Amount(unit);
                }
                return areEqual;
            }
            return false;
        }

        /// <summary>
        /// <para>Returns the ISO 8601 standard representation of this duration.</para>
        /// </summary>
        /// <returns>This duration on the form suitable for <code>parse(java.lang.String)</code>.</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append('P');
            Append(sb, Unit.Year);
            Append(sb, Unit.Month);
            Append(sb, Unit.Week);
            Append(sb, Unit.Day);
            // T is written only when a time unit is present, so "P1D" never becomes "P1DT".
            if (_elements.ContainsKey(Unit.Hour) || _elements.ContainsKey(Unit.Minute) || _elements.ContainsKey(Unit.Second))
            {
                sb.Append('T');
                Append(sb, Unit.Hour);
                Append(sb, Unit.Minute);
                Append(sb, Unit.Second);
            }
            return sb.ToString();
        }

        private void Append(StringBuilder sb, Unit unit)
        {
            int amount;
            if (_elements.TryGetValue(unit, out amount))
            {
                sb.Append(amount).Append(unit.Symbol.ToUpper());
            }
        }

        public static Duration FromTimeSpan(TimeSpan span)
        {
            // Span fields are whole days, hours, minutes and seconds; milliseconds below 1000 add
            // nothing, so 1.9 seconds becomes 1 second.
            return new Duration(new Dictionary<Unit, int>
            {
                {Unit.Day, span.Days},
                {Unit.Hour, span.Hours},
                {Unit.Minute, span.Minutes},
                {Unit.Second, span.Seconds + ((span.Milliseconds) /1000)}
            });
        }
    }
}
