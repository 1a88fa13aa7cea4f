/*
 * Checks the ISO 8601 types of the connector's time namespace. These cover parsing, formatting and
 * comparing time points, calendar, week and ordinal dates, durations and intervals, as well as
 * unit arithmetic. Most calls resolve local times in UTC, so the expected strings are plain Z
 * times. A fixed +01:00 zone and Europe/Stockholm pin down how explicit offsets and daylight
 * saving are applied. The alias TimeOfDay names the Time type, whose name is the same as its
 * namespace's.
 */
using System;
using System.Globalization;
using Valnovo.ESales.Connector.Time;
using Xunit;
using TimeOfDay = Valnovo.ESales.Connector.Time.Time;

namespace Connector.Tests
{
    /// <summary>ISO 8601 dates, times, durations and intervals.</summary>
    public class TimeTests
    {
        static readonly TimeZoneInfo Utc = TimeZoneInfo.Utc;

        [Fact]
        public void DatesTimesAndIntervalsParseFormatAndCompare()
        {
            // The start is followed by a duration: 10:00 plus 1 month, 2 days and 3 hours gives
            // 2014-04-03T13:00, and the duration prints back unchanged.
            var interval = TimeInterval.Parse("2014-03-01T10:00Z/P1M2DT3H");
            Assert.Equal("2014-03-01T10:00:00Z", interval.Start(Utc).ToString());
            Assert.Equal("2014-04-03T13:00:00Z", interval.End(Utc).ToString());
            Assert.Equal("P1M2DT3H", interval.Duration(Utc).ToString());
            Assert.True(interval.Start(Utc).CompareTo(interval.End(Utc)) < 0);
            // 11:00+01:00 is the same instant as 10:00Z, so points compare by instant and not by
            // their written offset.
            Assert.Equal(TimePoint.Parse("2014-03-01T11:00+01:00", Utc), interval.Start(Utc));

            var point = TimePoint.Parse("2014-03-01T10:20:30Z", Utc);
            Assert.Equal("2014-03-01", point.Date(Utc).ToString());
            // 1 March 2014 is the Saturday of ISO week 9, hence day 6, and it is day 60 of the
            // year (31 + 28 + 1).
            Assert.Equal("2014-W09-6", point.WeekDate(Utc).ToString());
            Assert.Equal("2014-060", point.OrdinalDate(Utc).ToString());
            Assert.Equal("10:20:30Z", point.Time(Utc).ToString());
            Assert.Equal("2014-03-02T10:20:30Z", point.Forward(Duration.Parse("P1D")).ToString());
            // Going back one day from 1 March in a non-leap year gives 28 February.
            Assert.Equal("2014-02-28T10:20:30Z", point.Back(Duration.Create(1, Unit.Day)).ToString());
        }

        [Theory]
        [InlineData("2014-03-01/2014-03-05", "2014-03-01T00:00:00Z", "2014-03-05T00:00:00Z")]
        [InlineData("2014-03-01/05", "2014-03-01T00:00:00Z", "2014-03-05T00:00:00Z")]
        [InlineData("2014-03/04", "2014-03-01T00:00:00Z", "2014-04-01T00:00:00Z")]
        [InlineData("P1W/2014-03-08", "2014-03-01T00:00:00Z", "2014-03-08T00:00:00Z")]
        [InlineData("2014-W09-1/3", "2014-02-24T00:00:00Z", "2014-02-26T00:00:00Z")]
        [InlineData("2014-060/061", "2014-03-01T00:00:00Z", "2014-03-02T00:00:00Z")]
        [InlineData("2014-03-01T10:00Z/T12:00Z", "2014-03-01T10:00:00Z", "2014-03-01T12:00:00Z")]
        [InlineData("2007-04-06T10:45:30/T50", "2007-04-06T10:45:30Z", "2007-04-06T10:45:50Z")]
        [InlineData("2007066/P1D", "2007-03-07T00:00:00Z", "2007-03-08T00:00:00Z")]
        public void IntervalForms(string text, string start, string end)
        {
            var interval = TimeInterval.Parse(text);
            Assert.Equal(start, interval.Start(Utc).ToString());
            Assert.Equal(end, interval.End(Utc).ToString());
        }

        [Fact]
        public void IntervalFactoriesCoverWholePeriods()
        {
            // Quarter 2 begins in April. Ends are exclusive, so the quarter ends at 1 July and
            // February 2014 ends at 1 March.
            Assert.Equal("2014-04-01T00:00:00Z", TimeInterval.Quarter(2014, 2).Start(Utc).ToString());
            Assert.Equal("2014-07-01T00:00:00Z", TimeInterval.Quarter(2014, 2).End(Utc).ToString());
            Assert.Equal("2015-01-01T00:00:00Z", TimeInterval.Year(2014).End(Utc).ToString());
            Assert.Equal("2014-03-01T00:00:00Z", TimeInterval.Month(2014, Month.February).End(Utc).ToString());
            Assert.Equal("2014-03-02T00:00:00Z", TimeInterval.Day(2014, Month.March, 1).End(Utc).ToString());
            // ISO week 53 of 2020 starts on Monday 28 December. Week 1 of 2021 starts on 4
            // January, since 1 January 2021 still falls in week 53.
            Assert.Equal("2020-12-28T00:00:00Z", TimeInterval.Week(2020, 53, WeekInfo.ISO8601).Start(Utc).ToString());
            Assert.Equal("2021-01-04T00:00:00Z", TimeInterval.Week(2021, 1, WeekInfo.ISO8601).Start(Utc).ToString());
        }

        [Theory]
        [InlineData("2021-01-01", "2020-W53-5")]
        [InlineData("2016-01-03", "2015-W53-7")]
        [InlineData("2015-12-31", "2015-W53-4")]
        [InlineData("2021-01-04", "2021-W01-1")]
        [InlineData("2024-12-30", "2025-W01-1")]
        [InlineData("2024-12-31", "2025-W01-2")]
        public void WeekYearEdges(string date, string weekDate)
        {
            var point = TimePoint.Parse(date, Utc);
            Assert.Equal(weekDate, point.WeekDate(Utc).ToString());
            Assert.Equal(point, TimePoint.Parse(weekDate, Utc));
        }

        [Theory]
        [InlineData("2014/03/01")]
        [InlineData("2014-03-01/2014-04-01/2014-05-01")]
        [InlineData("1D/2014-03-01")]
        [InlineData("2014-03-01/P1Y1Y")]
        [InlineData("2014-03-01/PY")]
        [InlineData("2014-03-01/P5T")]
        [InlineData("2014-03-01/xx")]
        [InlineData("2014-03-01T25:00/P1D")]
        [InlineData("x2020-05/P1M")]
        public void InvalidTextIsRefused(string text)
        {
            // Any exception type is accepted here; only the date-time rule below requires the
            // connector's own exception.
            Assert.ThrowsAny<Exception>(() => TimeInterval.Parse(text));
        }

        [Fact]
        public void AnEndWithATimeNeedsAStartWithATime()
        {
            // The start has no time of day, so an end that gives one is refused.
            Assert.Throws<Valnovo.ESales.Connector.IllegalArgumentException>(() => TimeInterval.Parse("2014-03-01/2014-03-02T10:00"));
        }

        [Fact]
        public void DurationsAddAndMoveDates()
        {
            // Weeks mix with the other units, and Precision is the smallest unit present, seconds
            // here.
            var duration = Duration.Parse("P1Y2M3W4DT5H6M7S");
            Assert.Equal("P1Y2M3W4DT5H6M7S", duration.ToString());
            Assert.Equal(2, duration.Amount(Unit.Month));
            Assert.Equal(6, duration.Amount(Unit.Minute));
            Assert.Equal(Unit.Second, duration.Precision);
            Assert.Equal(Duration.Parse("P1Y3M"), Duration.Parse("P1Y1M").Add(Duration.Create(2, Unit.Month)));
            // One month forward from 28 February is 28 March, plus 3 days gives 31 March. One
            // month back is 28 January, plus 3 days gives 31 January.
            Assert.Equal(new DateTime(2014, 3, 31), Duration.Parse("P1M").Forward(new DateTime(2014, 2, 28)).AddDays(31 - 28));
            Assert.Equal(new DateTime(2014, 1, 31), Duration.Parse("P1M").Back(new DateTime(2014, 2, 28)).AddDays(3));
            Assert.Equal("P1DT2H3M4S", Duration.FromTimeSpan(new TimeSpan(1, 2, 3, 4)).ToString());
        }

        [Fact]
        public void WeeksCountInDurations()
        {
            // A week is kept as a unit of its own and counts in equality, so P1W equals neither
            // P0D nor P2W.
            Assert.NotEqual(Duration.Parse("P0D"), Duration.Parse("P1W"));
            Assert.NotEqual(Duration.Parse("P2W"), Duration.Parse("P1W"));
            Assert.Same(Unit.Week, Unit.ForSymbol("W"));
        }

        [Fact]
        public void OrdinalDatesApplyTheOffsetOnce()
        {
            var plusOne = TimeZoneInfo.CreateCustomTimeZone("UTC+01", TimeSpan.FromHours(1), "UTC+01", "UTC+01");
            // The +01:00 zone turns 12:00 local into 11:00Z, whether the date is ordinal or
            // calendar. An explicit +02:00 takes precedence and gives 10:00Z, with no second shift
            // from the zone.
            Assert.Equal("2007-03-07T11:00:00Z", TimePoint.Parse("2007-066T12:00", plusOne).ToString());
            Assert.Equal("2007-03-07T11:00:00Z", TimePoint.Parse("2007-03-07T12:00", plusOne).ToString());
            Assert.Equal("2007-03-07T10:00:00Z", TimePoint.Parse("2007-066T12:00+02:00", plusOne).ToString());
        }

        [Fact]
        public void CeilKeepsATimeOnABoundary()
        {
            // Midnight already lies on a day boundary and stays as it is; one minute past midnight
            // moves to the next day.
            Assert.Equal(new DateTime(2014, 3, 5), Unit.Day.Ceil(new DateTime(2014, 3, 5)));
            Assert.Equal(new DateTime(2014, 3, 6), Unit.Day.Ceil(new DateTime(2014, 3, 5, 0, 1, 0)));
        }

        [Fact]
        public void ZoneOffsetsFollowDaylightSavingAtTheWallTime()
        {
            var stockholm = TimeZoneInfo.FindSystemTimeZoneById("Europe/Stockholm");
            // On the day Stockholm moves its clocks forward, 01:30 is still at +01:00 and 03:30 is
            // already at +02:00. The week-date form of the same wall time must give the same
            // instant.
            Assert.Equal("2024-03-31T00:30:00Z", TimePoint.Parse("2024-03-31T01:30", stockholm).ToString());
            Assert.Equal("2024-03-31T00:30:00Z", TimePoint.Parse("2024-W13-7T01:30", stockholm).ToString());
            Assert.Equal("2024-03-31T01:30:00Z", TimePoint.Parse("2024-03-31T03:30", stockholm).ToString());
        }

        [Fact]
        public void UnitsMonthsTimesAndDatesFormat()
        {
            var moment = new DateTime(2014, 3, 15, 10, 31, 40);
            Assert.Equal(new DateTime(2014, 3, 1), Unit.Month.Floor(moment));
            // Ceil to the hour takes 10:31:40 up to 11:00, and rounding to the minute takes the 40
            // seconds up to 10:32.
            Assert.Equal(new DateTime(2014, 3, 15, 11, 0, 0), Unit.Hour.Ceil(moment));
            Assert.Equal(new DateTime(2014, 3, 15, 10, 32, 0), Unit.Minute.Round(moment));
            Assert.Equal(new DateTime(2014, 5, 15, 10, 31, 40), Unit.Month.Add(moment, 2));
            Assert.Same(Unit.Minute, Unit.ForSymbol("m"));
            // Units order from small to large.
            Assert.True(Unit.Day.CompareTo(Unit.Year) < 0);
            Assert.Equal(Month.October, Month.ForStartOfQuarter(4));
            Assert.Equal(12, Month.FromNumber(12).Number);
            Assert.Equal(DayOfWeek.Sunday, WeekDate.DayOfWeekFromNumber(7));
            Assert.Equal(1, WeekDate.NumberForDayOfWeek(DayOfWeek.Monday));
            // A null seconds field is left out, and 90 is an offset in minutes, written as +01:30.
            Assert.Equal("10:05+01:30", new TimeOfDay(10, 5, null, 90).ToString());
            Assert.Equal("2014-03", new CalendarDate(2014, Month.March, null).ToString());
            // A null day gives the reduced form, with only year and month or only year and week.
            Assert.Equal("2014-W05", new WeekDate(2014, 5, null).ToString());
            Assert.Equal("2014-032", new OrdinalDate(2014, 32).ToString());
            Assert.Equal("2014-03-01T10:05", IsoDateTime.Parse("2014-03-01T10:05").ToString());
            Assert.Equal(CalendarWeekRule.FirstFourDayWeek, WeekInfo.ISO8601.CalendarWeekRule);
        }
    }
}
