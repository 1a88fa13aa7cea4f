using System;
using System.Text;

namespace Valnovo.ESales.Connector.Time {
    /// <summary>
    /// An interval of <see cref="TimePoint"/>s, with a lower and an upper limit.
    /// Intervals defined by either two date-times or a date-time and a duration are supported.
    /// </summary>
    public class TimeInterval {
        /// <summary>
        /// Creates a new instance of <see cref="TimeInterval"/> representing an interval of a year.
        /// </summary>
        /// <param name="year">The associated year.</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        public static TimeInterval Year(int year) {
            // Every calendar-based interval is a first day plus a duration, with no time, so the
            // zone supplies midnight when it is converted.
            return Create(new IsoDateTime(new CalendarDate(year, Valnovo.ESales.Connector.Time.Month.January, 1), null), Valnovo.ESales.Connector.Time.Duration.Create(1, Unit.Year));
        }

        /// <summary>
        /// Creates a new instance of <see cref="TimeInterval"/> representing an interval of a quarter of a year.
        /// </summary>
        /// <param name="year">The associated year.</param>
        /// <param name="quarter">The quarter (1-4).</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        public static TimeInterval Quarter(int year, int quarter) {
            Month month = Valnovo.ESales.Connector.Time.Month.ForStartOfQuarter(quarter);
            return Create(new IsoDateTime(new CalendarDate(year, month, 1), null), Valnovo.ESales.Connector.Time.Duration.Create(3, Unit.Month));
        }

        /// <summary>
        /// Creates a new instance of <see cref="TimeInterval"/> representing an interval of a month.
        /// </summary>
        /// <param name="year">The associated year.</param>
        /// <param name="month">The associated month.</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        public static TimeInterval Month(int year, Month month) {
            return Create(new IsoDateTime(new CalendarDate(year, month, 1), null), Valnovo.ESales.Connector.Time.Duration.Create(1, Unit.Month));
        }

        /// <summary>
        /// Creates a new instance of <see cref="TimeInterval"/> representing an interval of a week of a year. 
        /// The time interval is specified by both calendar year, week of year and month.
        /// </summary>
        /// <param name="year">The associated year.</param>
        /// <param name="week">The week (1-53).</param>
        /// <param name="weekInfo">Defines how to convert week into a date.</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        /// <see cref="WeekInfo"/>
        public static TimeInterval Week(int year, int week, WeekInfo weekInfo) {
            // The first day of the week is resolved through weekInfo as UTC and then read back in
            // UTC, so the date does not shift with the local zone.
            CalendarDate fromDate = TimePoint.FromDateTime(weekInfo.UtcDateTime(year, week, weekInfo.FirstDayOfWeek)).Date(TimeZoneInfo.Utc);
            Duration weekDuration = Valnovo.ESales.Connector.Time.Duration.Create(1, Unit.Week);
            return Create(new IsoDateTime(fromDate, null), weekDuration);
        }

        /// <summary>
        /// Creates a new instance of <see cref="TimeInterval"/> representing an interval of a day. The time interval is specified by both year, month and day.
        /// </summary>
        /// <param name="year">The associated year.</param>
        /// <param name="month">The associated month.</param>
        /// <param name="day">The associated day.</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        public static TimeInterval Day(int year, Month month, int day) {
            return Create(new IsoDateTime(new CalendarDate(year, month, day), null), Valnovo.ESales.Connector.Time.Duration.Create(1, Unit.Day));
        }

        /// <summary>
        /// Creates a new instance of <see cref="TimeInterval"/> representing today.
        /// </summary>
        /// <param name="tz">The current time zone.</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        public static TimeInterval Today(TimeZoneInfo tz) {
            // Today's local midnight, converted into a date-time with the zone's offset.
            return Create(TimePoint.Today(tz).DateTime(tz), Valnovo.ESales.Connector.Time.Duration.Create(1, Unit.Day));
        }

        /// <summary>
        /// Creates a time interval for a lower and an upper limit.
        /// </summary>
        /// <param name="start">Lower limit.</param>
        /// <param name="end">Upper limit.</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        public static TimeInterval Create(IsoDateTime start, IsoDateTime end) {
            return new TimeInterval(start, end, null);
        }

        /// <summary>
        /// Creates a time interval for a lower and an upper limit.
        /// </summary>
        /// <param name="start">Lower limit.</param>
        /// <param name="end">Upper limit.</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        public static TimeInterval Create(DateTime start, DateTime end) {
            // Interpreted as local times, given the local zone's offsets, and stored as two
            // endpoints with no duration.
            var startDateTime = TimePoint.FromDateTime(start).DateTime(TimeZoneInfo.Local);
            var endDateTime = TimePoint.FromDateTime(end).DateTime(TimeZoneInfo.Local);
            return new TimeInterval(startDateTime, endDateTime, null);
        }

        /// <summary>
        /// Creates a time interval for a lower limit and a duration.
        /// </summary>
        /// <param name="start">Lower limit.</param>
        /// <param name="duration">Duration from lower limit.</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        public static TimeInterval Create(IsoDateTime start, Duration duration) {
            return new TimeInterval(start, null, duration);
        }

        /// <summary>
        /// Creates a time interval for a duration and an upper limit.
        /// </summary>
        /// <param name="duration">Duration to upper limit.</param>
        /// <param name="end">Upper limit.</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        public static TimeInterval Create(Duration duration, IsoDateTime end) {
            return new TimeInterval(null, end, duration);
        }

        /// <summary>
        /// Creates a time interval from an iso string value.
        /// </summary>
        /// <param name="iso">The string to parse.</param>
        /// <returns>A new instance of <see cref="TimeInterval"/>.</returns>
        public static TimeInterval Parse(string iso) {
            int slash = iso.IndexOf('/');
            if (slash == -1) {
                throw new IllegalArgumentException("Illegal format. Wrong number of '/' for a range.");
            }
            if (slash != iso.LastIndexOf('/')) {
                throw new IllegalArgumentException("Illegal format. Wrong number of '/' for a range.");
            }
            string firstPart = iso.Substring(0, slash);
            string secondPart = iso.Substring(slash + 1);
            IsoDateTime start = null;
            IsoDateTime end = null;
            Duration duration = null;
            // A leading 'P' marks a duration: "P1M/2007-05-01" gives duration and end,
            // "2007-04-01/P1M" start and duration.
            if (firstPart.StartsWith("P")) {
                duration = Valnovo.ESales.Connector.Time.Duration.Parse(firstPart);
                end = IsoDateTime.Parse(secondPart);
            }
            else if (secondPart.StartsWith("P")) {
                start = IsoDateTime.Parse(firstPart);
                duration = Valnovo.ESales.Connector.Time.Duration.Parse(secondPart);
            }
            else {
                start = IsoDateTime.Parse(firstPart);
                // An end without a duration may be abbreviated against the start, e.g.
                // "2007-04-01/05-01".
                end = IsoDateTime.ParseInContext(secondPart, start);
            }
            return new TimeInterval(start, end, duration);
        }

        private readonly IsoDateTime _start;

        private readonly IsoDateTime _end; 

        private readonly Duration _duration; 

        /// <summary>
        /// Exactly two of the three fields are set by the factory methods; the missing limit is
        /// derived on demand.
        /// </summary>
        private TimeInterval(IsoDateTime start, IsoDateTime end, Duration duration) {
            this._start = start;
            this._end = end;
            this._duration = duration;
        }

        /// <summary>
        /// The lower limit of the interval.
        /// </summary>
        /// <param name="tz">The current time zone.</param>
        /// <returns>The lower limit as a <see cref="TimePoint"/>.</returns>
        /// <see cref="TimePoint"/>
        public TimePoint Start(TimeZoneInfo tz) {
            if (_start == null) {
                // When no start is stored, it is derived by stepping the duration back from the
                // end.
                return _end.ToTimePoint(tz).Back(_duration);
            }
            return _start.ToTimePoint(tz);
        }

        /// <summary>
        /// The upper limit of the interval.
        /// </summary>
        /// <param name="tz">The current time zone.</param>
        /// <returns>The upper limit as a <see cref="TimePoint"/>.</returns>
        /// <see cref="TimePoint"/>
        public TimePoint End(TimeZoneInfo tz) {
            if (_end == null) {
                return _start.ToTimePoint(tz).Forward(_duration);
            }
            return _end.ToTimePoint(tz);
        }

        /// <summary>
        /// Duration of the interval.
        /// </summary>
        /// <param name="tz">The current time zone.</param>
        /// <returns>The duration as a <see cref="Duration"/>.</returns>
        /// <see cref="Duration"/>
        public Duration Duration(TimeZoneInfo tz) {
            if (_duration == null) {
                // A stored duration is returned as given, e.g. P1M stays one month; otherwise it
                // is measured in UTC between the converted limits.
                return Valnovo.ESales.Connector.Time.Duration.FromTimeSpan(ToTimeSpan(tz));
            }
            return _duration;
        }

        public override int GetHashCode() {
            return (_start != null ? _start.GetHashCode() : 0) + (_end != null ? _end.GetHashCode() : 0) + (_duration != null ? _duration.GetHashCode() : 0);
        }

        public override bool Equals(object o) {
            if (o is TimeInterval) {
                TimeInterval interval = (TimeInterval) o;
                // Intervals are compared by the same pair of stored fields, so one built from
                // start and end never equals one built from start and duration, even when they
                // cover the same time.
                if (_start != null && _end != null) {
                    return _start.Equals(interval._start) && _end.Equals(interval._end);
                }
                else if (_start != null && _duration != null) {
                    return _start.Equals(interval._start) && _duration.Equals(interval._duration);
                }
                else if (_duration != null && _end != null) {
                    return _duration.Equals(interval._duration) && _end.Equals(interval._end);
                }
            }
            return false;
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            if (_start != null && _end != null) {
                sb.Append(_start).Append("/").Append(_end);
            }
            else if (_start != null && _duration != null) {
                sb.Append(_start).Append("/").Append(_duration);
            }
            else if (_duration != null && _end != null) {
                sb.Append(_duration).Append("/").Append(_end);
            }
            else {
                sb.Append(_duration);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Duration of the interval.
        /// </summary>
        /// <param name="tz">The current time zone.</param>
        /// <returns>The duration as a .NET TimeSpan.</returns>
        public TimeSpan ToTimeSpan(TimeZoneInfo tz) {
            var start = Start(tz).ToDateTime().ToUniversalTime();
            return End(tz).ToDateTime().ToUniversalTime().Subtract(start);
        }
    }
}
