using System;

namespace Valnovo.ESales.Connector.Time {
    /// <summary>
    /// Represents an ISO 8601 time-of-day, e.g. 2007-04-06T10:45+01:00.
    /// The date-time can be relative or absolute and not all levels of precission have to be supplied.
    /// 
    /// <para>
    /// This class is currently lacking several features, among them:
    /// <list type="bullet">
    /// <item><description>support for interval like representations of time</description></item>
    /// <item><description>corrections relating to leap seconds, UTC and the Gregorian calendar.</description></item>
    /// </list>
    /// </para>
    /// </summary>
    public class IsoDateTime {
        /// <summary>
        /// Parses a string value into an isodatetime. Any new precission my defined by the input string.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <returns>A new instance of <see cref="IsoDateTime"/>.</returns>
        public static IsoDateTime Parse(String input) {
            if (input == null) {
                throw new IllegalArgumentException("Input may not be null.");
            }
            // At most one 'T' is allowed; it splits the input into date and time-of-day parts.
            int tPos = input.IndexOf('T');
            if (tPos != input.LastIndexOf('T')) {
                throw new IllegalArgumentException("Invalid date and time: T occurs twice.");
            }
            IsoDate date;
            Time time;
            if (tPos == -1) {
                date = IsoDate.Parse(input);
                time = null;
            }
            else {
                date = IsoDate.Parse(input.Substring(0, tPos));
                // A time may only follow a date with day precision; "2007-04T10" is refused.
                if (!date.HasDayPrecision()) {
                    throw new IllegalArgumentException("Cannot define time when date is inprecise.");
                }
                // An empty time part, as in "2007-04-06T", makes Time.Parse return null, so the
                // result then has no time.
                time = Time.Parse(input.Substring(tPos + 1));
            }
            return new IsoDateTime(date, time);
        }

        /// <summary>
        /// Parses a string value into an isodatetime using a start date as the context. 
        /// The input string may only increase precission.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <param name="start">The start date to relate too.</param>
        /// <returns>A new instance of <see cref="IsoDateTime"/>.</returns>
        public static IsoDateTime ParseInContext(string input, IsoDateTime start) {
            if (input == null) {
                throw new IllegalArgumentException("Input may not be null.");
            }
            if (start == null) {
                throw new IllegalArgumentException("Start date-time may not be null.");
            }
            int tPos = input.IndexOf('T');
            if (tPos != input.LastIndexOf('T')) {
                throw new IllegalArgumentException("Invalid date and time: T occurs twice.");
            }
            Time time;
            IsoDate date;
            if (tPos == -1) {
                // Without a 'T' the end carries no time, so the start must not carry one either;
                // the two sides of a range keep equal precision.
                if (start.Time != null) {
                    throw new IllegalArgumentException("Start and end date-time differs in precision.");
                }
                time = null;
                date = IsoDate.ParseInContext(input, start.Date);
            }
            else {
                // With a 'T' the end carries a time, so the start must carry one too.
                if (start.Time == null) {
                    throw new IllegalArgumentException("Start and end date-time differs in precision.");
                }
                date = IsoDate.ParseInContext(input.Substring(0, tPos), start.Date);
                time = Time.ParseInContext(input.Substring(tPos + 1), start.Time);
            }
            return new IsoDateTime(date, time);
        }
        private readonly Time _time;
        private readonly IsoDate _date;
        /// <summary>
        /// Creates a new instance of <see cref="IsoDateTime"/>.
        /// </summary>
        /// <param name="date">the date of the date-time.</param>
        /// <param name="time">the time of the date-time.</param>
        public IsoDateTime(IsoDate date, Time time) {
            // The date is mandatory; the time may be null, meaning the date alone.
            if (date == null) {
                throw new IllegalArgumentException("Date may not be null.");
            }
            this._date = date;
            this._time = time;
        }
        /// <summary>
        /// The date part of the instance.
        /// </summary>
        public IsoDate Date {
            get { return _date; }
        }

        /// <summary>
        /// The time part of the instance.
        /// </summary>
        public Time Time {
            get { return _time; }
        }
        /// <summary>
        /// The current <see cref="IsoDateTime"/> as a <see cref="TimePoint"/> with respect to the supplied time zone.
        /// </summary>
        /// <param name="tz">The time zone context.</param>
        /// <returns>A new instance of <see cref="TimePoint"/>.</returns>
        /// <see cref="TimePoint"/>
        public TimePoint ToTimePoint(TimeZoneInfo tz) {
            // A null time is passed through; the date type decides how a missing time is filled
            // in.
            return this._date.ToTimePoint(this._time, tz);
        }
        public override int GetHashCode() {
            // A missing time contributes 0, matching Equals, which treats two null times as equal.
            return this._date.GetHashCode() + (_time != null ? _time.GetHashCode() : 0);
        }
        
        public override bool Equals(object obj) {
            if (obj is IsoDateTime) {
                IsoDateTime idt = (IsoDateTime) obj;
                if (idt._date.Equals(this._date)) {
                    if (this._time == null) {
                        return idt._time == null;
                    }
                    else {
                        return this._time.Equals(idt._time);
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Prints as the date, followed by 'T' and the time only when a time is present, e.g.
        /// "2007-04-06T10:45+01:00".
        /// </summary>
        public override string ToString() {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(25);
            sb.Append(this._date);
            if (this._time != null) {
                sb.Append('T').Append(this._time);
            }
            return sb.ToString();
        }
    }
}
