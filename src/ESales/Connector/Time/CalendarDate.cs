using System;
using System.Text.RegularExpressions;

namespace Valnovo.ESales.Connector.Time
{
    /// <summary>
    /// <para>A calendar date, e g a day in a month in a year, possibly with lower resolution such as a month only.</para>
    /// </summary>
    public class CalendarDate : IsoDate
    {
        private readonly int _year;
        private readonly Month _month;
        private readonly int? _day;

        static readonly string YEAR_PTN = "([0-9][0-9][0-9][0-9])";
        static readonly string MONTH_PTN = "([0-1][0-9])";
        static readonly string DAY_PTN = "([0-3][0-9])";
        static readonly string SEP_PTN = "(-?)";

        /// <summary>
        /// Patterns are anchored at both ends, so "x2020-05" is refused.
        /// </summary>
        private static readonly Regex ABSOLUTE_PATTERN = new Regex("^" + YEAR_PTN + "(" + SEP_PTN + MONTH_PTN + "(" + SEP_PTN + DAY_PTN + ")?)?$");
        private static readonly Regex RELATIVE_DAY_PATTERN = new Regex("^((" + YEAR_PTN + SEP_PTN + ")?" + MONTH_PTN + SEP_PTN + ")?" + DAY_PTN + "$");
        private static readonly Regex RELATIVE_MONTH_PATTERN = new Regex("^(" + YEAR_PTN + SEP_PTN + ")?" + MONTH_PTN + "$");
        private static readonly Regex RELATIVE_YEAR_PATTERN = new Regex("^" + YEAR_PTN + "$");



        /// <summary>
        /// <para>Attempts to parse an absolute calendar date.</para>
        /// </summary>
        /// <param name="input">The string to parse.</param>
        /// <returns>The parsed date calendar date, or <code>null</code> if the input does not represent an absolute date.</returns>
        internal static CalendarDate TryParse(string input)
        {
            Match match = ABSOLUTE_PATTERN.Match(input);
            if (match.Success)
            {
                // Group numbers follow the nesting in the pattern: 1 is the year, 4 the month and
                // 7 the day.
                string year = match.Groups[1].Value;
                int yearInt = int.Parse(year);
                string month = match.Groups[4].Value;
                // The month is only range-checked as 0 to 19 by the pattern; Month.FromNumber
                // decides what happens beyond 1 to 12.
                Month monthObj = (month.Equals("")) ? null : Month.FromNumber(int.Parse(month));
                string day = match.Groups[7].Value;
                int? dayInt = null;
                if (!day.Equals(""))
                {
                    dayInt = int.Parse(day);
                }
                return new CalendarDate(yearInt, monthObj, dayInt);
            }
            return null;
        }

        /// <summary>
        /// <para>Attempts to parse a date according to a certain start date: The "context."</para>
        /// <para>A complete or partial relative date at a day precision may be parsed according to any of the following schemes:</para>
        /// <para><code>DD</code> - A number between 01 and 31.</para>
        /// <para><code>MM&lt;sep&gt;DD</code> - A two digit number as described above, followed by an optional separator (same as ISO-8601, see {@link #specify(String)}), followed by another two digit number.</para>
        /// <para>Input can also follow the same pattern as {@link #specify(String)}.</para>
        /// <para>In addition to relative day input, also relative month as in the second relative pattern above, and finally relative year on its own:</para>
        /// <para><code>YYYY</code> - A four digit number.</para>
        /// </summary>
        /// <param name="input">The string to parse.</param>
        /// <param name="start">The context date.</param>
        /// <returns>The parsed relative date, or <code>null</code> if the input does not follow any of the allowed formats.</returns>
        internal static CalendarDate TryParseInContext(string input, CalendarDate start)
        {
            // The precision of the start date picks the pattern: a day start accepts DD, MM-DD or
            // a full date, a month start accepts MM or YYYY-MM, otherwise only YYYY.
            if (start.Day != null)
            {
                Match match = RELATIVE_DAY_PATTERN.Match(input);
                if (match.Success)
                {
                    string year = match.Groups[3].Value;
                    // Missing parts are taken from the start date, e.g. "15" against 2020-03-01
                    // gives 2020-03-15.
                    int yearInt = year.Equals("") ? start.Year : int.Parse(year);
                    string month = match.Groups[5].Value;
                    Month monthObj = (month.Equals("")) ? start.Month : Month.FromNumber(int.Parse(month));
                    string day = match.Groups[7].Value;
                    var dayInt = int.Parse(day);

                    return new CalendarDate(yearInt, monthObj, dayInt);
                }
            }
            else if (start.Month != null)
            {
                Match match = RELATIVE_MONTH_PATTERN.Match(input);
                if (match.Success)
                {
                    string year = match.Groups[2].Value;
                    int yearInt = year.Equals("") ? start.Year : Int32.Parse(year);
                    string month = match.Groups[4].Value;
                    Month monthObj = Month.FromNumber(int.Parse(month));

                    return new CalendarDate(yearInt, monthObj, null);
                }
            }
            else
            {
                Match match = RELATIVE_YEAR_PATTERN.Match(input);
                if (match.Success)
                {
                    var yearInt = int.Parse(match.Groups[1].Value);
                    return new CalendarDate(yearInt, null, null);
                }
            }
            return null;
        }


        /// <summary>
        /// <para>Constructs a calendar date.</para>
        /// </summary>
        /// <param name="year">The year.</param>
        /// <param name="month">The month, may not be null if <code>day</code> is non-null.</param>
        /// <param name="day">The day, null or in the range 1-31.</param>
        public CalendarDate(int year, Month month, int? day)
        {
            // A day needs a month, but a month without a day is allowed.
            if (day.HasValue && month == null)
            {
                throw new Util.Java.IllegalArgumentException("Month may not be null when day is non-null.");
            }
            if (day.HasValue)
            {
                // Only 1 to 31 is checked, so a date such as February 31 is accepted here and
                // fails later when converted.
                if (day.Value > 31 || day.Value < 1)
                {
                    throw new Util.Java.IllegalArgumentException("Day must be in the range 1-31.");
                }
            }

            _year = year;
            _month = month;
            _day = day;
        }

        /// <summary>
        /// <para>Gets the year of this date.</para>
        /// </summary>
        public override int Year
        {
            get { return _year; }
        }

        /// <summary>
        /// <para>Gets the month of this date, or <code>null</code> if this date has limited precision.</para>
        /// </summary>
        public Month Month
        {
            get { return _month; }
        }

        /// <summary>
        /// <para>Gets the day of this date, or <code>null</code> if this date has limited precision.</para>
        /// </summary>
        public int? Day
        {
            get { return _day; }
        }

        internal override bool HasDayPrecision()
        {
            return _day != null;
        }

        /// <summary>
        /// <para>Outputs this calendar date as a standard ISO 8601 string.</para>
        /// </summary>
        /// <returns>The ISO 8601 string.</returns>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append((_year).ToString("0000"));
            if (_month != null)
            {
                sb.Append("-").Append((_month.Number).ToString("00"));
                if (_day != null)
                {
                    sb.Append("-").Append(_day.Value.ToString("00"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// <para>Converts this date to a time point using the specified time and time zone.</para>
        /// </summary>
        /// <param name="t">The time.</param>
        /// <param name="tz">The time zone, may not be <code>null</code>.</param>
        /// <returns>The time point.</returns>
        public override TimePoint ToTimePoint(Time t, TimeZoneInfo tz)
        {
            if (tz == null)
            {
                throw new Util.Java.IllegalArgumentException("Time zone may not be null.");
            }

            if (t == null)
            {
                // A missing time means midnight.
                t = new Time(0, null, null, null);
            }

            int year = _year;
            int month = _month != null ? _month.Number : Month.January.Number;
            int day = _day ?? 1;
            int hour = t.Hour;
            int minute = t.Minute ?? 0;
            int second = t.Second ?? 0;

            // The fields are first read as the local wall time and then shifted by the offset,
            // which gives the UTC instant of that local time.
            var instant = new DateTime(year, month, day, hour, minute, second);

            // An explicit offset on the time wins over the zone; the zone offset is looked up at
            // the local wall time, so it follows daylight saving.
            double offset = t.Offset ?? tz.GetUtcOffset(instant).TotalMinutes;

            // Example: 12:00 at offset +120 minutes becomes 10:00 UTC.
            instant = DateTime.SpecifyKind(instant.AddMinutes((-1) * offset), DateTimeKind.Utc);

            return TimePoint.FromDateTime(instant);
        }
    }
}
