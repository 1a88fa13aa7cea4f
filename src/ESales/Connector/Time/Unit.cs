/*
 * Defines seven calendar units, from second to year, as fixed instances and does unit-based
 * arithmetic on DateTime values: adding whole units, truncating, rounding up, and rounding to the
 * nearest unit boundary. The constructor is private, so these seven are the only instances, and
 * Add and Floor pick their behaviour by reference comparison. Ceil and Round are built on Floor
 * and Add. Units are ordered by their ordinal, from Second up to Year.
 */
using System;
using System.Collections.Generic;
using Valnovo.Util.Java;

namespace Valnovo.ESales.Connector.Time
{

    public class Unit : IComparable<Unit>
    {
        /// <summary>
        /// Symbols are case-sensitive, so m is minute and M is month; ordinals 1 to 7 give the
        /// order used by CompareTo.
        /// </summary>
        private static readonly Unit _SECOND = new Unit("S", 1);
        private static readonly Unit _MINUTE = new Unit("m", 2);
        private static readonly Unit _HOUR = new Unit("H", 3);
        private static readonly Unit _DAY = new Unit("D", 4);
        private static readonly Unit _WEEK = new Unit("W", 5);
        private static readonly Unit _MONTH = new Unit("M", 6);
        private static readonly Unit _YEAR = new Unit("Y", 7);

        public static Unit Second
        {
            get { return _SECOND; }
        }

        public static Unit Minute
        {
            get { return _MINUTE; }
        }

        public static Unit Hour
        {
            get { return _HOUR; }
        }

        public static Unit Day
        {
            get { return _DAY; }
        }

        public static Unit Week
        {
            get { return _WEEK; }
        }

        public static Unit Month
        {
            get { return _MONTH; }
        }

        public static Unit Year
        {
            get { return _YEAR; }
        }

        /// <summary>
        /// Each call builds a new list, so callers may change it freely.
        /// </summary>
        public static List<Unit> All
        {
            get { return new List<Unit>() {Second, Minute, Hour, Day, Week, Month, Year}; }
        }

        public static Unit ForSymbol(String symbol)
        {
            // Linear search over a fresh list; the match is exact and case-sensitive, and a null
            // or unknown symbol ends in IllegalArgumentException.
            foreach (Unit u in All)
            {
                if (u.Symbol.Equals(symbol))
                {
                    return u;
                }
            }
            throw new IllegalArgumentException("Unknown unit: " + symbol);
        }

        private readonly String _symbol;
        private readonly int _ordinal;

        private Unit(string symbol, int ordinal)
        {
            _symbol = symbol;
            _ordinal = ordinal;
        }


        public String Symbol
        {
            get { return _symbol; }
        }

        public DateTime Add(DateTime dt, int amount)
        {
            // Month and Year use DateTime's own calendar arithmetic, which clamps the day: January
            // 31 plus one month gives the last day of February. Negative amounts move backwards.
            if (this == Year)
            {
                return dt.AddYears(amount);
            }
            if (this == Month)
            {
                return dt.AddMonths(amount);
            }
            if (this == Week)
            {
                // A week is counted as exactly seven days.
                return dt.AddDays(7 * amount);
            }
            if (this == Day)
            {
                return dt.AddDays(amount);
            }
            if (this == Hour)
            {
                return dt.AddHours(amount);
            }
            if (this == Minute)
            {
                return dt.AddMinutes(amount);
            }
            if (this == Second)
            {
                return dt.AddSeconds(amount);
            }
            throw new IllegalArgumentException("Unknown unit: " + Symbol);
        }

        public DateTime Floor(DateTime dt)
        {
            // The DateTime values built here have Kind Unspecified, whatever dt's Kind was; only
            // the Week branch, which goes through dt.Date, keeps it.
            if (this == Year)
            {
                return new DateTime(dt.Year, 1, 1);
            }
            if (this == Month)
            {
                return new DateTime(dt.Year, dt.Month, 1);
            }
            if (this == Week)
            {
                // Weeks always start on Monday here, whatever the culture: Wednesday 2014-03-05
                // 15:30 steps back two days and becomes Monday 2014-03-03 00:00.
                while (dt.DayOfWeek != DayOfWeek.Monday)
                {
                    dt = dt.AddDays(-1);
                }
                return dt.Date;
            }
            if (this == Day)
            {
                return new DateTime(dt.Year, dt.Month, dt.Day);
            }
            if (this == Hour)
            {
                return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);
            }
            if (this == Minute)
            {
                return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);
            }
            if (this == Second)
            {
                // Second precision drops milliseconds and any smaller ticks.
                return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            }
            throw new IllegalArgumentException("Unknown unit: " + Symbol);
        }

        /// <summary>
        /// A time already on a boundary is its own ceiling. For Day, 2014-03-05 00:00 gives the
        /// same instant and 2014-03-05 00:01 gives 2014-03-06.
        /// </summary>
        public DateTime Ceil(DateTime dt)
        {
            DateTime floor = Floor(dt);
            return floor == dt ? floor : Add(floor, 1);
        }

        public DateTime Round(DateTime dt)
        {
            DateTime dtFloor = Floor(dt);
            DateTime dtCeil = Ceil(dt);
            // The comparison is strict, so a tie goes to the ceiling: for Hour, 10:30 gives 11:00
            // and 10:29 gives 10:00. On a boundary, floor and ceiling are equal and dt comes back
            // unchanged.
            return (dt - dtFloor < dtCeil - dt) ? dtFloor : dtCeil;
        }


        public int CompareTo(Unit that)
        {
          // Positive when this unit is the larger one; for example, Year against Day gives 7 - 4 =
          // 3. A null argument throws NullReferenceException.
          return _ordinal - that._ordinal;
        }
    }
}
