/*
 * Holds an ISO 8601 time of day in which the hour is always set and the minute, second and UTC
 * offset (in minutes) are each optional, and converts it to and from text. Parse reads a full time
 * whose precision is set by how many fields appear. ParseInContext reads a shorter string whose
 * last field has the precision of a start time, taking any missing leading fields and the offset
 * from that start. Both read fields through numbered regex groups and pass the offset text to
 * ParseOffset, so the group indices must follow the pattern layouts.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Valnovo.ESales.Connector.Time {
    /// <summary>
    /// Time with precission in terms of hour, minute and second, e.g. 10 hours and 45 minutes (PT10:45). 
    /// Time zone can also be supplied. ISO 8601 format required, https://en.wikipedia.org/wiki/Iso8601#Times.
    /// 
    /// <para>
    /// This class is currently lacking several features, among them: 
    /// <list type="bullet">
    /// <item><description>support for decimals on any precission</description></item>
    /// <item><description>ISO 8601 validation: illegal to supply values larger than needed for a precission level, e.g. minutes = 61.</description></item>
    /// </list>
    /// </para>
    /// </summary>
    public class Time {
        private static readonly String HOUR_PTN = "([0-2][0-9])";
        private static readonly String MINUTE_PTN = "([0-6][0-9])";
        private static readonly String SECOND_PTN = "([0-6][0-9])";
        private static readonly String SEP_PTN = "(:?)";
        /// <summary>
        /// Matches Z, or a sign with two-digit hours 00–19 and optional minutes with an optional
        /// colon, e.g. "+01", "-0530" or "+01:30". The inner groups sit at fixed distances from the
        /// whole-offset group (sign +2, hours +3, minutes +6), which ParseOffset relies on.
        /// </summary>
        private static readonly String OFFSET_PTN = "(Z|(([\\+-])([0-1][0-9])((:?)([0-6][0-9]))?))";
        /// <summary>
        /// Groups: 1 hour, 4 minute, 7 second, 8 whole offset. Seconds can appear only after
        /// minutes, and colons are optional, so "104530" and "10:45:30" give the same values.
        /// </summary>
        private static readonly Regex ABSOLUTE_PATTERN = new Regex(HOUR_PTN + "(" + SEP_PTN + MINUTE_PTN + "(" + SEP_PTN + SECOND_PTN + ")?)?" + OFFSET_PTN + "?");
        /// <summary>
        /// Groups: 3 hour, 5 minute, 7 second, 8 offset. Only the seconds field is required, and an
        /// hour can only come with a minute after it.
        /// </summary>
        private static readonly Regex RELATIVE_SECOND_PATTERN = new Regex("((" + HOUR_PTN + SEP_PTN + ")?" + MINUTE_PTN + SEP_PTN + ")?" + SECOND_PTN + OFFSET_PTN + "?");
        private static readonly Regex RELATIVE_MINUTE_PATTERN = new Regex("(" + HOUR_PTN + SEP_PTN + ")?" + MINUTE_PTN + OFFSET_PTN + "?");
        private static readonly Regex RELATIVE_HOUR_PATTERN = new Regex(HOUR_PTN + OFFSET_PTN + "?");

        public static Time Parse(string input) {
            if (input == null) {
                throw new IllegalArgumentException("Argument input is null.");
            }
            // Empty input yields null rather than an exception, so a date-time ending in 'T' gets
            // no time part.
            if (input.Length == 0) {
                return null;
            }
            // Example: "10:45+01:30" gives hour 10, minute 45, no second (group 7 is empty) and
            // offset 90.
            Match m = ABSOLUTE_PATTERN.Match(input);
            if (m.Success) {
                String s = m.Groups[1].Value;
                int hour = Int32.Parse(s);
                s = m.Groups[4].Value;
                int? minute = (s == string.Empty ? default(int?) : int.Parse(s));
                s = m.Groups[7].Value;
                int? second = (s == string.Empty ? default(int?) : int.Parse(s));
                int? offset = ParseOffset(m, 8, default(int?));
                return new Time(hour, minute, second, offset);
            }
            throw new IllegalArgumentException("Illegal time format. ISO 8601 format required.");
        }

        /// <summary>
        /// Example: with start 10:45:30+01:00, input "50" gives 10:45:50+01:00 and "46:00" gives
        /// 10:46:00+01:00; a missing offset is taken from the start.
        /// </summary>
        public static Time ParseInContext(string input, Time start) {
            int? second = start.Second;
            // Seconds are checked before minutes, so the start's finest field decides which
            // pattern applies.
            if (second.HasValue) {
                Match m = RELATIVE_SECOND_PATTERN.Match(input);
                if (m.Success) {
                    String s = m.Groups[3].Value;
                    int hour = (s == string.Empty ? start.Hour : Int32.Parse(s));
                    s = m.Groups[5].Value;
                    int? minute = (s == string.Empty ? start.Minute : int.Parse(s));
                    s = m.Groups[7].Value;
                    int newSecond = int.Parse(s);
                    int? offset = ParseOffset(m, 8, start.Offset);
                    return new Time(hour, minute, newSecond, offset);
                }
            }
            else {
                // The start has no seconds, so the input's last field is the minute and the result
                // has no seconds.
                int? minute = start.Minute;
                if (minute.HasValue) {
                    Match m = RELATIVE_MINUTE_PATTERN.Match(input);
                    if (m.Success) {
                        String s = m.Groups[2].Value;
                        int hour = (s == string.Empty ? start.Hour : Int32.Parse(s));
                        s = m.Groups[4].Value;
                        int newMinute = int.Parse(s);
                        int? offset = ParseOffset(m, 5, start.Offset);
                        return new Time(hour, newMinute, default(int?), offset);
                    }
                }
                else {
                    // The start has hour precision only, so the input must supply a new hour.
                    Match m = RELATIVE_HOUR_PATTERN.Match(input);
                    if (m.Success) {
                        int hour = Int32.Parse(m.Groups[1].Value);
                        int? offset = ParseOffset(m, 2, start.Offset);
                        return new Time(hour, default(int?), default(int?), offset);
                    }
                }
            }
            // Reached when the pattern for the start's precision finds no match.
            throw new IllegalArgumentException("Illegal time format. ISO 8601 format required.");
        }

        /// <summary>
        /// Example: "-05:30" gives sign "-", hours 5 and minutes 30, so -(5*60 + 30) = -330; "+01"
        /// with no minutes gives 60.
        /// </summary>
        private static int? ParseOffset(Match m, int index, int? defaultValue) {
            String offset = m.Groups[index].Value;
            // When the input has no offset, the supplied default is kept: null from Parse, or the
            // start's offset from ParseInContext.
            if (offset == string.Empty) {
                return defaultValue;
            }
            if (offset.Equals("Z")) {
                return 0;
            }
            String sign = m.Groups[index + 2].Value;
            String hours = m.Groups[index + 3].Value;
            String minutes = m.Groups[index + 6].Value;
            int om = 60 * Int32.Parse(hours);
            om += string.IsNullOrEmpty(minutes) ? 0 : Int32.Parse(minutes);
            if (sign.Equals("-")) {
                om = -om;
            }
            return om;
        }

        private readonly int _hour;
        private readonly int? _minute;
        private readonly int? _second;
        private readonly int? _offset;

        public Time(int hour, int? minute, int? second, int? offset) {
            // Hour 24 is accepted in addition to 0–23; minute and second are rejected only above
            // 60, and the offset in minutes is stored as given.
            if (hour < 0 || hour > 24) {
                throw new IllegalArgumentException("Hour must be in the range 0-24.");
            }
            if (minute.HasValue) {
                if (minute > 60) {
                    throw new IllegalArgumentException("Hour must be in the range 0-60.");
                }
            }
            if (second.HasValue) {
                if (second > 60) {
                    throw new IllegalArgumentException("Hour must be in the range 0-60.");
                }
            }
            this._hour = hour;
            this._minute = minute;
            this._second = second;
            this._offset = offset;
        }

        public int Hour {
            get { return _hour; }
        }

        public int? Minute {
            get { return _minute; }
        }

        public int? Second {
            get { return _second; }
        }

        public int? Offset {
            get { return _offset; }
        }
        
        public override int GetHashCode() {
            // Adds the fields at scales 1, 100, 10000 and 1000000, and missing fields add nothing;
            // e.g. 10:45+01:00 gives 10 + 4500 + 60000000 = 60004510.
            int hashCode = _hour;
            if (_minute != null) {
                hashCode += 100 * _minute.Value;
            }
            if (_second != null) {
                hashCode += 10000 * _second.Value;
            }
            if (_offset != null) {
                hashCode += 1000000 * _offset.Value;
            }
            return hashCode;
        }
        
        public override bool Equals(object obj) {
            if (obj is Time) {
                Time t = (Time) obj;
                if (this._hour == t._hour) {
                    int? minute = this._minute;
                    int? otherMinute = t._minute;
                    // A field counts as equal only if both sides have it with the same value or
                    // both lack it. So 10:45 and 10:45Z differ, while "+00:00" and "Z" both parse
                    // to offset 0 and are equal.
                    if (minute.HasValue == otherMinute.HasValue && (!minute.HasValue || minute.Value == otherMinute.Value)) {
                        int? second = this._second;
                        int? otherSecond = t._second;
                        if (second.HasValue == otherSecond.HasValue && (!second.HasValue || second.Value == otherSecond.Value)) {
                            int? offset = this._offset;
                            int? otherOffset = t._offset;
                            if (offset.HasValue != otherOffset.HasValue) {
                                return false;
                            }
                            else {
                                return !offset.HasValue || offset.Value == otherOffset.Value;
                            }
                        }
                    }
                }
                return false;
            }
            return false;
        }
        
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            // Output always uses colons whatever the input form, so "1045" prints as "10:45".
            // Seconds are written only when minutes exist.
            sb.Append(Hour.ToString("00"));
            if (Minute != null) {
                sb.Append(':').Append(Minute.Value.ToString("00"));
                if (Second != null) {
                    sb.Append(':').Append(Second.Value.ToString("00"));
                }
            }
            // Offset 0 prints as Z and other offsets as ±hh:mm; e.g. -330 becomes "-05:30" (330 /
            // 60 = 5, 330 % 60 = 30).
            if (Offset != null) {
                if (Offset == 0) {
                    sb.Append('Z');
                }
                else if (Offset > 0) {
                    int t = Offset.Value;
                    sb.Append('+').Append(((t / 60).ToString("00"))).Append(':').Append(((t % 60).ToString("00")));
                }
                else {
                    int t = -Offset.Value;
                    sb.Append('-').Append(((t / 60).ToString("00"))).Append(':').Append(((t % 60).ToString("00")));
                }
            }
            return sb.ToString();
        }
    }
}
