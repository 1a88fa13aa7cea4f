using Valnovo.ESales.Connector.Time;

namespace Valnovo.ESales.Connector.Report
{
	/// <summary>
	/// TimelineType defines the timeline for <see cref="AdOrderValueReport"/>. The timeline can either be
	/// constructed using a resolution (as a <see cref="Duration"/>) or the special types <see cref="DayInWeek"/>, 
	/// <see cref="DayOfMonth"/> for which relative time is used when calculating the average order 
	/// value and <see cref="HourOfDay"/> for which absolute time is used.
	/// </summary>
    public abstract class TimelineType
    {
        /// <summary>
        /// The three fixed types are singletons, so Parse returns the same instance each time and
        /// reference comparison works for them.
        /// </summary>
        private static readonly TimelineType HOUR_OF_DAY = new HourOfDayAggregation();
        private static readonly TimelineType DAY_IN_WEEK = new DayInWeekAggregation();
        private static readonly TimelineType DAY_OF_MONTH = new DayOfMonthAggregation();
        private readonly string _definition;

        /// <summary>
        /// A <c>TimelineType</c> with a resolution of one hour.<br/>
        /// TimelineType <c>HourOfDay</c> performs the aggregation using the true hours, for example 2012-06-29
        /// hour 0 and 2012-06-30 hour 0 will be same slot but different days.
        /// </summary>
        public static TimelineType HourOfDay { get { return HOUR_OF_DAY; } }

        /// <summary>
        /// A <c>TimelineType</c> with a resolution of one day.<br/>
        /// TimelineType <c>DayInWeek</c> performs the aggregation using the week days, for example 2012-06-29 (Friday)
        /// and 2012-07-06 (Friday) will be same slot but on different weeks.
        /// </summary>
        public static TimelineType DayInWeek { get { return DAY_IN_WEEK; } }

        /// <summary>
        /// A <c>TimelineType</c> with a resolution of one day.</br>
        /// TimelineType <c>DayOfMonth</c> performs the aggregation using the day of the month, for example 2012-06-28
        /// and 2012-08-28 will be same slot but on different months.
        /// </summary>
        public static TimelineType DayOfMonth { get { return DAY_OF_MONTH; } }


        /// <summary>
        /// Create a <see cref="TimelineType"/> with specified resolution.
        /// </summary>
        /// <param name="resolution">the resolution of the timeline</param>
        /// <exception cref="IllegalArgumentException">if <code>resolution</code> is <code>null</code>.</exception>
        public static TimelineType Create(Duration resolution)
        {
            // A null resolution is rejected here, since Resolution would otherwise return null and
            // slot end times could not be computed.
            if (resolution == null)
            {
                throw new IllegalArgumentException("Resolution may not be null.");
            } 
            return new ResolutionAggregation(resolution);
        }

        /// <summary>
        /// Parses an TimelineType from a <see cref="String"/>.<br/>
        /// If <c>aggregation</c> is either "HOUR_OF_DAY", "DAY_IN_WEEK" or "DAY_OF_MONTH" the respective <see cref="TimelineType"/> is returned,
        /// otherwise it is assumed to be a duration and <c>Create(Duration)</c> is called with a <see cref="Duration"/>.
        /// </summary>
        public static TimelineType Parse(string aggregation)
        {
            // The named types are matched exactly and case-sensitively before any attempt to read
            // the string as a duration.
            if (aggregation.Equals(HOUR_OF_DAY._definition)) return HOUR_OF_DAY;
            if (aggregation.Equals(DAY_IN_WEEK._definition)) return DAY_IN_WEEK;
            if (aggregation.Equals(DAY_OF_MONTH._definition)) return DAY_OF_MONTH;
            try
            {
                // Any other string must parse as a Duration. A parse failure is rethrown with the
                // unsupported text, so the caller sees the original input.
                return Create(Duration.Parse(aggregation));
            }
            catch (IllegalArgumentException)
            {
                throw new IllegalArgumentException("Aggregation " + aggregation + " is not supported.");
            }
        }

        // private constructor to avoid subclassing outside this class
        private TimelineType(string definition)
        {
            // The definition string is what ToString returns and what Parse matches against, so
            // changing it breaks the round trip.
            _definition = definition;
        }

        /// <summary>
        /// Returns a <see cref="String"/> representation of this <c>Timeline</c>. The returned string is
        /// parsable by <see cref="Parse(String)"/>.
        /// For example, TimelineType.HourOfDay.toString().
        /// </summary>
        public override string ToString()
        {
            return _definition;
        }

        /// <summary>
        /// Returns the resolution as a <see cref="Duration"/> for this type.
        /// </summary>
        public abstract Duration Resolution { get; }

        /// <summary>
        /// Class for TimelineType HOUR_OF_DAY.
        /// </summary>
        private class HourOfDayAggregation : TimelineType
        {
            internal HourOfDayAggregation() : base("HOUR_OF_DAY")
            {
            }

            public override Duration Resolution
            {
                // HOUR_OF_DAY advances slots by one hour.
                get { return Duration.Create(1, Unit.Hour); }
            }
        }

        /// <summary>
        /// Class for TimelineType DAY_IN_WEEK.
        /// </summary>
        private class DayInWeekAggregation : TimelineType
        {
            internal DayInWeekAggregation() : base("DAY_IN_WEEK")
            {    
            }

            public override Duration Resolution
            {
                // DAY_IN_WEEK advances slots by one day, the same step as DAY_OF_MONTH. Only the
                // definition string tells them apart.
                get { return Duration.Create(1, Unit.Day); }
            }
        }

        /// <summary>
        /// Class for TimelineType DAY_OF_MONTH.
        /// </summary>
        private class DayOfMonthAggregation : TimelineType
        {
            internal DayOfMonthAggregation() : base("DAY_OF_MONTH")
            {
            }

            public override Duration Resolution
            {
                get { return Duration.Create(1, Unit.Day); }
            }
        }

        /// <summary>
        /// Class for resolution.
        /// </summary>
        private class ResolutionAggregation : TimelineType
        {
            private readonly Duration res;

            internal ResolutionAggregation(Duration res)
                : base(res.ToString())
            {
                this.res = res;
            }

            public override Duration Resolution
            {
                get { return res; }
            }
        }
    }
}
