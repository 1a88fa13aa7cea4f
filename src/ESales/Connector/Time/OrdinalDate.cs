using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Valnovo.ESales.Connector.Time {
    /// <summary>
    /// Represents an ordinal date (with no definition of precision), e.g. 2007-066. ISO 8601 week dates are also included.
    /// 
    /// <para>
    /// This class is currently lacking several features, among them:
    /// <list type="bullet">
    /// <item><description>representation of dates in the Gregorian calendar</description></item>
    /// <item><description>validation against formats, e.g. illegal for the month of February to have day = 30 (not relevat on ordinal dates)</description></item>
    /// <item><description>week-day parsing doesn't exist (not specified in 8601)</description></item>
    /// </list>
    /// </para>
    /// </summary>
    /// <seealso>
    /// TimeZone.com - <a href="http://www.timezone.com/library/isoweek">How to Implement ISO Week Numbering Conventions</a>.
    /// </seealso>
    public class OrdinalDate : IsoDate {
        private static readonly string YEAR_PTN = "([0-9][0-9][0-9][0-9])";
        private static readonly string DAY_PTN = "([0-3][0-9][0-9])";
        private static readonly string SEP_PTN = "(-?)";
        /// <summary>
        /// Year with an optional day: groups 1 (year), 3 (separator) and 4 (day), e.g. "2007-066"
        /// or "2007066". The pattern is anchored at both ends, so leading or trailing text is
        /// rejected.
        /// </summary>
        private static readonly Regex ABSOLUTE_PATTERN = new Regex("^" + YEAR_PTN + "(" + SEP_PTN + DAY_PTN + ")?$");
        /// <summary>
        /// Day with an optional year prefix: groups 2 (year) and 4 (day), so "066" keeps the start
        /// year.
        /// </summary>
        private static readonly Regex RELATIVE_DAY_PATTERN = new Regex("^(" + YEAR_PTN + SEP_PTN + ")?" + DAY_PTN + "$");
        private static readonly Regex RELATIVE_YEAR_PATTERN = new Regex("^" + YEAR_PTN + "$");
        private readonly int _year;
        private readonly int? _dayOfYear; // 1-366

        internal static OrdinalDate TryParse(String input) {
            Match m = ABSOLUTE_PATTERN.Match(input);
            if (m.Success) {
                String s = m.Groups[1].Value;
                int year = Int32.Parse(s);
                s = m.Groups[4].Value;
                // Without a day part the date has year precision only.
                int? day = (s == string.Empty ? default(int?) : Int32.Parse(s));
                return new OrdinalDate(year, day);
            }
            return null;
        }

        internal static OrdinalDate TryParseInContext(string input, OrdinalDate start) {
            // The start's precision decides the grammar: with a day, a day (and optionally a year)
            // may be given; without one, only a year.
            int? day = start.DayOfYear;
            if (day.HasValue) {
                Match m = RELATIVE_DAY_PATTERN.Match(input);
                if (m.Success) {
                    String s = m.Groups[2].Value;
                    int year = (s == string.Empty ? start.Year : Int32.Parse(s));
                    s = m.Groups[4].Value;
                    int newDay = Int32.Parse(s);
                    return new OrdinalDate(year, newDay);
                }
            }
            else {
                Match m = RELATIVE_YEAR_PATTERN.Match(input);
                if (m.Success) {
                    int year = Int32.Parse(m.Groups[1].Value);
                    return new OrdinalDate(year, default(int?));
                }
            }
            return null;
        }
        /// <summary>
        /// Creates a new instance of an ordinal date.
        /// </summary>
        public OrdinalDate(int year, int? dayOfYear) {
            this._year = year;
            this._dayOfYear = dayOfYear;

            if (dayOfYear.HasValue) {
                // 366 is accepted in every year, so day 366 of a common year is passed on to later
                // conversions.
                if (dayOfYear.Value < 1 || dayOfYear.Value > 366) { // we're not checking for leap year
                    throw new IllegalArgumentException("Day of year must be in the range 1-366.");
                }
            }
        }
        /// <summary>
        /// The calendar year of the ordinal date, valid values are for example 1, 2004 and 2005.
        /// </summary>
        public override int Year {
            get { return _year; }
        }
        
        /// <summary>
        /// Day of year (1-366), or null if the date lacks day precision.
        /// </summary>
        public int? DayOfYear {
            get { return _dayOfYear; }
        }
        internal override bool HasDayPrecision() {
            return this._dayOfYear != null;
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append(_year.ToString("0000"));
            if (_dayOfYear != null) {
                sb.Append('-').Append(_dayOfYear.Value.ToString("000"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts the date into a time point.
        /// </summary>
        /// <param name="t">time (may be null)</param>
        /// <param name="tz">time zone (must not be null)</param>
        public override TimePoint ToTimePoint(Time t, TimeZoneInfo tz) {
            if (t == null) {
                // A missing time means midnight at the start of the day.
                t = new Time(0, 0, 0, null);
            }
            int year = _year;
            int month = 1;
            int day = 1;
            if (_dayOfYear != null) {
                // Day of year n becomes a month and day by adding n-1 days to 1 January, e.g. day
                // 66 of 2007 is 7 March.
                DateTime date = new DateTime(_year, 1, 1); // time zone agnostic
                date = date.AddDays(_dayOfYear.Value - 1);
                year = date.Year;
                month = date.Month;
                day = date.Day;
            }
            int hour = t.Hour;
            // Missing minutes or seconds count as zero.
            int minute = t.Minute.HasValue ? t.Minute.Value : 0;
            int second = t.Second.HasValue ? t.Second.Value : 0;
            // The local wall time is turned into UTC by subtracting the offset once.
            DateTime dateTime = new DateTime(year, month, day, hour, minute, second);
            // The explicit offset from the time wins; otherwise the zone's offset at that wall
            // time is used, in minutes.
            double offset = t.Offset.HasValue ? t.Offset.Value : tz.GetUtcOffset(dateTime).TotalMinutes;
            dateTime = DateTime.SpecifyKind(dateTime.AddMinutes(-offset), DateTimeKind.Utc);
            return TimePoint.FromDateTime(dateTime);
        }
    }
}
