/*
 * Represents an ISO-style week date at one of three precisions (year; year and week; or year, week
 * and day) and converts it to an absolute TimePoint. TryParse reads a full value.
 * TryParseInContext reads a shortened value whose missing leading parts come from an earlier
 * WeekDate, and the forms it accepts depend on that earlier value's precision. ToTimePoint finds
 * the calendar day through WeekInfo.ISO8601, adds the time of day and removes the zone offset.
 * Days are numbered Monday 1 to Sunday 7.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Valnovo.Util.Java;

namespace Valnovo.ESales.Connector.Time
{
    public class WeekDate : IsoDate
    {
        private readonly int _year;
        private readonly int? _week;
        /// <summary>
        /// Null means the value is less precise; a day is only allowed together with a week.
        /// </summary>
        private readonly DayOfWeek? _dayOfWeek;

        private static readonly string YEAR_PTN = "([0-9][0-9][0-9][0-9])";

        /// <summary>
        /// The two digits allow 00 to 59, but the constructor accepts only 1 to 53, so input such
        /// as 2014-W60 matches the pattern yet makes TryParse throw instead of returning null.
        /// </summary>
        private static readonly string WEEK_PTN = "W([0-5][0-9])";
        private static readonly string DAY_PTN = "([1-7])";
        /// <summary>
        /// Each separator is optional on its own, so 2014W05-3 is accepted too.
        /// </summary>
        private static readonly string SEP_PTN = "(-?)";

        /// <summary>
        /// Accepts "2014", "2014W05", "2014-W05" or "2014-W05-3". The pattern is anchored at
        /// both ends, so it never matches the end of a longer input.
        /// </summary>
        private static readonly Regex ABSOLUTE_PATTERN =
          new Regex("^" + YEAR_PTN + "(" + SEP_PTN + WEEK_PTN + "(" + SEP_PTN + DAY_PTN + ")?)?$");

        /// <summary>
        /// Accepts a bare day such as 3, a week and day such as W05-3, or a full 2014-W05-3; a year
        /// can only appear together with a week. Groups 3, 5 and 7 hold year, week and day.
        /// </summary>
        private static readonly Regex RELATIVE_DAY_PATTERN =
          new Regex("^((" + YEAR_PTN + SEP_PTN + ")?" + WEEK_PTN + SEP_PTN + ")?" + DAY_PTN + "$");

        /// <summary>
        /// Accepts W06 or 2015-W06; group 2 is the year and group 4 the week.
        /// </summary>
        private static readonly Regex RELATIVE_WEEK_PATTERN =
          new Regex("^(" + YEAR_PTN + SEP_PTN + ")?" + WEEK_PTN + "$");

        private static readonly Regex RELATIVE_YEAR_PATTERN =
          new Regex("^" + YEAR_PTN + "$");

        /// <summary>
        /// Uses Monday-first numbering, unlike the DayOfWeek enum, where Sunday is 0; here 7 maps
        /// to Sunday, and numbers outside 1 to 7 throw.
        /// </summary>
        public static DayOfWeek DayOfWeekFromNumber(int d)
        {
            switch (d)
            {
                case 1:
                    return System.DayOfWeek.Monday;
                case 2:
                    return System.DayOfWeek.Tuesday;
                case 3:
                    return System.DayOfWeek.Wednesday;
                case 4:
                    return System.DayOfWeek.Thursday;
                case 5:
                    return System.DayOfWeek.Friday;
                case 6:
                    return System.DayOfWeek.Saturday;
                case 7:
                    return System.DayOfWeek.Sunday;
            }
            throw new IllegalArgumentException("No such day of week number: " + d + ".");
        }

        public static int NumberForDayOfWeek(DayOfWeek d)
        {
            switch (d)
            {
                case System.DayOfWeek.Monday:
                    return 1;
                case System.DayOfWeek.Tuesday:
                    return 2;
                case System.DayOfWeek.Wednesday:
                    return 3;
                case System.DayOfWeek.Thursday:
                    return 4;
                case System.DayOfWeek.Friday:
                    return 5;
                case System.DayOfWeek.Saturday:
                    return 6;
                case System.DayOfWeek.Sunday:
                    return 7;
            }
            throw new IllegalArgumentException("No such day of week: " + d + ".");
        }

    internal static WeekDate TryParse(String input)
    {
        Match m = ABSOLUTE_PATTERN.Match(input);
        if (m.Success)
        {
            String ys = m.Groups[1].Value;
            int y = int.Parse(ys);

            // Groups that took no part in the match have an empty Value, which is how a missing
            // week or day becomes null.
            String ws = m.Groups[4].Value;
            int? w = (ws == string.Empty) ? (int?) null : int.Parse(ws);

            String ds = m.Groups[7].Value;
            DayOfWeek? d = (ds == string.Empty) ? (DayOfWeek?) null : DayOfWeekFromNumber(int.Parse(ds));

            return new WeekDate(y, w, d);
        }
        else
        {
            return null;
        }
    }

    internal static WeekDate TryParseInContext(String input, WeekDate start)
    {
        // The precision of start decides the accepted form and the precision of the result. With
        // start 2014-W05-3, input 5 gives 2014-W05-5 and W07-1 gives 2014-W07-1. With start
        // 2014-W05, W08 gives 2014-W08, and a year-only start needs a four-digit year.
        if (start.DayOfWeek != null)
        {
            Match m = RELATIVE_DAY_PATTERN.Match(input);
            if (m.Success)
            {
                String ys = m.Groups[3].Value;
                int y = (ys == string.Empty) ? start.Year : int.Parse(ys);

                String ws = m.Groups[5].Value;
                int? w = (ws == string.Empty) ? start.Week : int.Parse(ws);

                String ds = m.Groups[7].Value;
                DayOfWeek d = DayOfWeekFromNumber(int.Parse(ds));
                return new WeekDate(y, w, d);
            }
        }
        else if (start.Week != null)
        {
            Match m = RELATIVE_WEEK_PATTERN.Match(input);
            if (m.Success)
            {
                String ys = m.Groups[2].Value;
                int y = (ys == string.Empty) ? start.Year : int.Parse(ys);

                String ws = m.Groups[4].Value;
                int w = int.Parse(ws);
                return new WeekDate(y, w, null);
            }
        }
        else
        {
            Match m = RELATIVE_YEAR_PATTERN.Match(input);
            if (m.Success)
            {
                int y = int.Parse(m.Groups[1].Value);
                return new WeekDate(y, null, null);
            }
        }
        // Input that does not fit start's precision, such as a bare year after a day-precision
        // start, yields null.
        return null;
    }

    public WeekDate(int year, int? week, DayOfWeek? dayOfWeek)
    {
        if (dayOfWeek != null && week == null)
        {
            throw new IllegalArgumentException("Week may not be null when day of week is specified.");
        }
        if (week != null)
        {
            // The year is not range-checked, and week 53 passes for every year.
            if (week.Value < 1 || week.Value > 53)
            {
                throw new IllegalArgumentException("Week must be in the range 1-53.");
            }
        }
        _year = year;
        _week = week;
        _dayOfWeek = dayOfWeek;
    }

    public override int Year
    {
        get { return _year; }    
    }

    public int? Week
    {
        get { return _week; }    
    }

    public DayOfWeek? DayOfWeek
    {
        get { return _dayOfWeek; }
    }

    internal override bool HasDayPrecision()
    {
        return _dayOfWeek != null;
    }

    public override String ToString()
    {
        StringBuilder sb = new StringBuilder();
        // Output always uses hyphens, so 2014W05 is printed back as 2014-W05.
        sb.Append(_year.ToString("0000"));
        if (_week != null)
        {
            sb.Append("-W").Append(_week.Value.ToString("00"));
            if (_dayOfWeek != null)
            {
                sb.Append('-').Append(NumberForDayOfWeek(_dayOfWeek.Value));
            }
        }
        return sb.ToString();
    }

    public override TimePoint ToTimePoint(Time t, TimeZoneInfo tz)
    {
        if (t == null)
        {
            t = new Time(0, 0, 0, null);
        }

        int y = Year;
        // A missing week counts as week 1 and a missing day as Monday, so a year-only value maps
        // to the Monday of week 1, which can fall in the previous December.
        int w = Week ?? 1;
        DayOfWeek d = (DayOfWeek != null) ? DayOfWeek.Value : WeekInfo.ISO8601.FirstDayOfWeek;

        // Example: 2014-W05-3 gives 2014-01-29 00:00 with Kind Utc; at 10:00 with an offset of 60
        // minutes, the result is 09:00 UTC.
        DateTime dt = WeekInfo.ISO8601.UtcDateTime(y, w, d);
        dt = dt.Add(new TimeSpan(t.Hour, t.Minute ?? 0, t.Second ?? 0));

        TimeSpan offset;
        if (t.Offset == null)
        {
            // Marking the value Unspecified makes GetUtcOffset read it as a wall-clock time in tz
            // rather than as UTC.
            offset = tz.GetUtcOffset(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified));
        }
        else
        {
            offset = TimeSpan.FromMinutes(t.Offset.Value);
        }
        // Subtracting the offset turns the wall-clock value into UTC.
        dt = dt.Subtract(offset);

        return TimePoint.FromDateTime(dt);
    }
}
}
