/*
 * Converts between DateTime values and millisecond counts since the Unix epoch, 1970-01-01 UTC,
 * and formats a time zone's UTC offset at a given moment as a short label.
 */
using System;

namespace Valnovo.ESales.Connector
{
    internal class TimeConversion
    {
        private static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        internal static long ToEpochTime(DateTime dt)
        {
            // The cast to long truncates any fractional millisecond toward zero.
            return (long)(dt - EPOCH).TotalMilliseconds;
        }

        internal static DateTime ToLocalDateTime(long unixTime)
        {
            var dt = EPOCH;
            dt = dt.AddMilliseconds(unixTime);
            return dt.ToLocalTime();
        }

		internal static DateTime ToDateTime(long unixTime, TimeZoneInfo tz)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(EPOCH.AddMilliseconds(unixTime), tz);
        }

        internal static string ToGmtTimeZone(TimeZoneInfo tz, DateTime at)
        {
            TimeSpan offset = tz.GetUtcOffset(at);
            if (offset.TotalMinutes == 0) 
            {
                return "Z";
            }
            if (offset.TotalMinutes < 0)
            {
                var minutes = (int) (-offset.TotalMinutes);
                // An offset of -330 minutes gives 5 hours and 30 minutes, formatted as GMT-05:30;
                // a zero offset gives Z instead.
                return "GMT-" + (minutes /60).ToString("00") + ":" + (minutes % 60).ToString("00");
            }
            int minutes1 = (int) offset.TotalMinutes;
            return "GMT+" + (minutes1 /60).ToString("00") + ":" + (minutes1 % 60).ToString("00");
        }
    }
}
