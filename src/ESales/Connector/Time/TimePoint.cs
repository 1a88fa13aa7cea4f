using System;

namespace Valnovo.ESales.Connector.Time {
    /// <summary>
    /// Represents a point in time. TimePoint is a unique value in time that is for instance independent of time zones.
    /// There are many other ways to define the same point in time, each and everly will be represented by the same time point trough the API.
    /// Useful for calculations and comparisons.
    /// </summary>
    /// <see cref="System.DateTime"/>
    public class TimePoint {
        /// <summary>
        /// Creates a new instance of <see cref="TimePoint"/> through the current time.
        /// </summary>
        /// <returns>Current time as a <see cref="TimePoint"/>.</returns>
        public static TimePoint Now() {
            return new TimePoint(System.DateTime.UtcNow);
        }

        /// <summary>
        /// Returns the current date, local to the supplied time zone.
        /// </summary>
        /// <param name="tz">The time zone to get the current date for.</param>
        /// <returns>A new instance of <see cref="TimePoint"/>.</returns>
        public static TimePoint Today(TimeZoneInfo tz) {
            // Takes the calendar date in the zone, then converts that day's midnight back to UTC,
            // so the point is the local start of today.
            return new TimePoint(TimeZoneInfo.ConvertTimeToUtc(TimeZoneInfo.ConvertTimeFromUtc(System.DateTime.UtcNow, tz).Date, tz));
        }

        /// <summary>
        /// Converts .NET <see cref="DateTime"/> values into the API time specification.
        /// </summary>
        /// <param name="dateTime">The .NET time specification</param>
        /// <returns>A new instance of <see cref="TimePoint"/>.</returns>
        public static TimePoint FromDateTime(DateTime dateTime) {
            // The value is stored in UTC; a DateTime of Unspecified kind is treated as local by
            // ToUniversalTime.
            return new TimePoint(dateTime.ToUniversalTime());
        }

        /// <summary>
        /// Converts a ISO 8601 string value into a <see cref="TimePoint"/>.
        /// </summary>
        /// <param name="iso">ISO 8601 string.</param>
        /// <param name="tz">The time zone to use for parsing.</param>
        /// <returns>A new instance of <see cref="TimePoint"/>.</returns>
        public static TimePoint Parse(string iso, TimeZoneInfo tz) {
            return IsoDateTime.Parse(iso).ToTimePoint(tz);
        }
        private readonly DateTime _dateTime;

        /// <summary>
        /// Value private constructor.
        /// </summary>
        /// <param name="utcDateTime">The number of ticks that represent the date and time, expressed in coordinated universal time (UTC). </param>
        private TimePoint(DateTime utcDateTime) {
            _dateTime = utcDateTime;
        }

        /// <summary>
        /// The date part of it self.
        /// </summary>
        /// <param name="tz">The time zone to use for offset calculations.</param>
        /// <returns>A new instance of <see cref="CalendarDate"/>.</returns>
        /// <see cref="CalendarDate"/>
        public CalendarDate Date(TimeZoneInfo tz) {
            // All views convert the stored UTC value into the given zone first, so the date can
            // differ from the UTC date.
            DateTime dt = TimeZoneInfo.ConvertTimeFromUtc(_dateTime, tz);
            return new CalendarDate(dt.Year, Month.FromNumber(dt.Month), dt.Day);
        }

        /// <summary>
        /// The week date part of it self.
        /// </summary>
        /// <param name="tz">The time zone to use for offset calculations.</param>
        /// <returns>A new instance of <see cref="WeekDate"/>.</returns>
        /// <see cref="WeekDate"/>
        public WeekDate WeekDate(TimeZoneInfo tz) {
            DateTime dt = TimeZoneInfo.ConvertTimeFromUtc(_dateTime, tz);
            int week = System.Globalization.ISOWeek.GetWeekOfYear(dt);
            int year = dt.Year;
            // Calculate the week year
            if (week == 1 && dt.Month == Month.December.Number) {
                year += 1;
            }
            else if (week >= 52 && dt.Month == Month.January.Number) {
                year -= 1;
            }
            DayOfWeek day = dt.DayOfWeek;
            return new WeekDate(year, week, day);
        }

        /// <summary>
        /// The ordinal date part of it self.
        /// </summary>
        /// <param name="tz">The time zone to use for offset calculations.</param>
        /// <returns>A new instance of <see cref="OrdinalDate"/></returns>
        /// <see cref="OrdinalDate"/>
        public OrdinalDate OrdinalDate(TimeZoneInfo tz) {
            DateTime dt = TimeZoneInfo.ConvertTimeFromUtc(_dateTime, tz);
            return new OrdinalDate(dt.Year, dt.DayOfYear);
        }

        /// <summary>
        /// The time of day part of it self.
        /// </summary>
        /// <param name="tz">The time zone to use for offset calculations.</param>
        /// <returns>A new instance of <see cref="Time"/></returns>
        /// <see cref="Time"/>
        public Time Time(TimeZoneInfo tz) {
            DateTime dt = TimeZoneInfo.ConvertTimeFromUtc(_dateTime, tz);
            // The offset at that moment, including daylight saving, is recorded in whole minutes.
            return new Time(dt.Hour, dt.Minute, dt.Second, (int) tz.GetUtcOffset(_dateTime).TotalMinutes);
        }

        /// <summary>
        /// The date-time of it self.
        /// </summary>
        /// <param name="tz">The time zone to use for offset calculations.</param>
        /// <returns>A new instance of <see cref="IsoDateTime"/></returns>
        /// <see cref="IsoDateTime"/>
        public IsoDateTime DateTime(TimeZoneInfo tz) {
            return new IsoDateTime(Date(tz), Time(tz));
        }

        /// <summary>
        /// Returns a <see cref="TimePoint"/> that incremented with the supplied amount in time.
        /// </summary>
        /// <param name="duration">The amount to increment with.</param>
        /// <returns>A new instance of <see cref="TimePoint"/>.</returns>
        public TimePoint Forward(Duration duration) {
            return new TimePoint(duration.Forward(this._dateTime));
        }

        /// <summary>
        /// Returns a <see cref="TimePoint"/> that is decremented with the supplied amount in time.
        /// </summary>
        /// <param name="duration">The amount to decrement with.</param>
        /// <returns>A new instance of a <see cref="TimePoint"/>.</returns>
        public TimePoint Back(Duration duration) {
            return new TimePoint(duration.Back(this._dateTime));
        }

        /// <summary>
        /// Returns a .NET <c>DateTime</c> representing of this time point.
        /// </summary>
        /// <returns>A <see cref="DateTime"/></returns>
        public DateTime ToDateTime() {
            // Returns local time, not UTC; TimeInterval measures durations in UTC instead.
            return this._dateTime.ToLocalTime();
        }

        /// <summary>
        /// Compares two <see cref="TimePoint"/> instances.
        /// </summary>
        /// <param name="that">The other <see cref="TimePoint"/> to compare.</param>
        /// <returns>0 if they're equal; 1 if this time point is greater; -1 if the other is greater.</returns>
        public int CompareTo(TimePoint that) {
            return this._dateTime.CompareTo(that._dateTime);
        }

        public override bool Equals(object o) {
            if (o == this) {
                return true;
            }
            // Equality is by instant, so the same moment reached through different zones is equal.
            return o is TimePoint && this.CompareTo((TimePoint) o) == 0;
        }

        public override int GetHashCode() {
            return _dateTime.GetHashCode();
        }

        public override string ToString() {
            return DateTime(TimeZoneInfo.Utc).ToString();
        }
    }
}
