using System;

namespace Valnovo.ESales.Connector.Time {
    /// <summary>
    /// Represents an ISO 8601 date, e.g. 2007-04-06. The date may or may not have day precision.
    /// Two immutable implementations of this class exist, <see cref="CalendarDate"/> and <see cref="WeekDate"/> representing calendar and week dates respectively.
    /// <para>
    /// This class is currently lacking several features, among them
    /// <list type="bullet">
    /// <item><description>representation of dates in the Gregorian calendar</description></item>
    /// <item><description>validation against formats, e.g. illegal for the month of February to have day = 30</description></item>
    /// </list>
    /// </para>
    /// </summary>
    public abstract class IsoDate {

        /// <summary>
        /// Parses the input date and returns the matching <see cref="IsoDate"/>.
        /// Both absolute and relative (see <see cref="ParseInContext(string, IsoDate)"/>) ISO 8601 dates are supported.
        /// </summary>
        /// <param name="input">The string to parse. A valid ISO 8601 date format is expected.</param>
        /// <returns>An <see cref="IsoDate"/> representing the input.</returns>
        /// <exception cref="IllegalArgumentException">If the input cannot be parsed as an ISO 8601 date.</exception>
        /// <see cref="IsoDate"/>
        /// <see cref="ParseInContext(string, IsoDate)"/>
        internal static IsoDate Parse(string input) {
            if (input == null) {
                throw new IllegalArgumentException("Argument input may not be null.");
            }

            // Attempt to parse in order of expected occurence.
            IsoDate date = CalendarDate.TryParse(input);
            // A calendar form is tried first; the week and ordinal forms are only reached when it
            // declines, so an input matching more than one form takes the first match.
            if (date == null) {
                date = WeekDate.TryParse(input);
            }
            if (date == null) {
                date = OrdinalDate.TryParse(input);
            }
            if (date == null) {
                throw new IllegalArgumentException("Illegal date format. ISO 8601 format is required.");
            }
            return date;
        }
    
        /// <summary>
        /// This method allows for parsing dates relative to a start date. The input string may "overwrite"
        /// fields in the start date, starting with the right-most field. E.g. if both have day precision,
        /// the string "01-01" can be fed to this method together with a start date of "2007-02-01".
        /// The response then is an <see cref="IsoDate"/> with value "2007-01-01". On the other hand, if the start date only has
        /// month precision, resulting in "2007-02", the response would be "2007-01".
        /// </summary>
        /// <param name="input">The string to parse.</param>
        /// <param name="start">The start date from which to parse. If the start date defines day precision, both day, week of year,
        /// month and year fields can be overwritten. For week dates, only year and week of year fields can be overwritten.</param>
        internal static IsoDate ParseInContext(string input, IsoDate start) {
            if (input == null) {
                throw new IllegalArgumentException("Argument input may not be null.");
            }
            if (start == null) {
                throw new IllegalArgumentException("Argument start may not be null.");
            }
            // An empty input overwrites no field, so the start date itself is the result.
            if (input.Length == 0) {
                return start;
            }
            IsoDate date = null;
            // Which relative syntax applies depends on the kind of the start date, never on the
            // input, so a week-date string against a calendar start date is rejected.
            if (start is CalendarDate) {
                date = CalendarDate.TryParseInContext(input, (CalendarDate) start);
            }
            else if (start is WeekDate) {
                date = WeekDate.TryParseInContext(input, (WeekDate) start);
            }
            else if (start is OrdinalDate) {
                date = OrdinalDate.TryParseInContext(input, (OrdinalDate) start);
            }
            // This also covers a start date of a subclass none of the branches handles.
            if (date == null) {
                throw new IllegalArgumentException("Illegal date format. ISO 8601 format is required.");
            }
            return date;
        }
        /// <summary>
        /// Hashing and equality both go through the textual form, so two dates are equal exactly
        /// when their type and printed representation agree.
        /// </summary>
        public override int GetHashCode() {
            return this.ToString().GetHashCode();
        }

        public override bool Equals(object obj) {
            // The type check keeps a calendar date and a week date naming the same day unequal.
            return obj != null && obj.GetType() == this.GetType() && ((IsoDate) obj).ToString().Equals(this.ToString());
        }

        public abstract int Year { get; }
        internal abstract bool HasDayPrecision();
        public abstract TimePoint ToTimePoint(Time t, TimeZoneInfo tz);
    }
}
