/*
 * Parses two further report types and defines the value types they hold. SessionStatisticsReport
 * reads a timeline of slots, each carrying eight session counters in a SessionStatistics, and
 * writes one Excel row per slot. SessionSummaryReport reads Summary blocks for site, search and
 * recommendation and writes them as three rows. Both Parse methods first require the
 * function/report path, throw FormatException on missing elements, and pass the whole tree and the
 * interval to the base Report. Timeline and TimeSlot are the generic containers for the per-slot
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Valnovo.Util.Xml;
using Valnovo.ESales.Connector.Time;
using FormatException = Valnovo.Util.Xml.FormatException;

namespace Valnovo.ESales.Connector.Report {

    /// <summary>
    /// Reports the different types of sessions over a certain period.
    /// </summary>
    public class SessionStatistics  {
        /// <summary>
        /// The eight counters start at zero and change only through the internal AddTo methods, so
        /// code outside this assembly can read them but not change them. Parse calls each AddTo
        /// once on a fresh instance, so each counter equals its parsed value. Repeated calls
        /// accumulate: AddToVisits(3) followed by AddToVisits(4) gives Visits of 7.
        /// </summary>
        private long _purchases;
        private long _visits;
        private long _purchasesFromRecommendations;
        private long _recommendationDisplays;
        private long _searches;
        private long _recommendationClicks;
        private long _abandonedCarts;
        private long _purchasesFromSearches;

        /// <summary>
        /// Number of purchases made.
        /// </summary>
        public long Purchases { get { return _purchases; } }

        internal void AddToPurchases(long purchases) { _purchases += purchases; }

        /// <summary>
        /// Number of visits on a page.
        /// </summary>
        public long Visits { get { return _visits; } }

        internal void AddToVisits(long visits) { _visits += visits; }

        /// <summary>
        /// Number of purchases originating from recommendations displayed in a session.
        /// </summary>
        public long PurchasesFromRecommendations { get { return _purchasesFromRecommendations; } }

        internal void AddToPurchasesFromRecommendations(long purchasesFromRecommendations) {
            _purchasesFromRecommendations += purchasesFromRecommendations;
        }

        /// <summary>
        /// Number of times recommendations were presented in the sessions.
        /// </summary>
        public long RecommendationDisplays { get { return _recommendationDisplays; } }

        internal void AddToRecommendationDisplays(long recommendationDisplays) {
            _recommendationDisplays += recommendationDisplays;
        }

        /// <summary>
        /// Number of searches queried.
        /// </summary>
        public long Searches { get { return _searches; } }

        internal void AddToSearches(long searches) { _searches += searches; }

        /// <summary>
        /// Number of times customers click on recommendations.
        /// </summary>
        public long RecommendationClicks { get { return _recommendationClicks; } }

        internal void AddToRecommendationClicks(long recommendationClicks) { _recommendationClicks += recommendationClicks; }

        /// <summary>
        /// Number of carts that are abandoned, that is not purchased.
        /// </summary>
        public long AbandonedCarts { get { return _abandonedCarts; } }

        internal void AddToAbandonedCarts(long abandonedCarts) { _abandonedCarts += abandonedCarts; }

        /// <summary>
        /// Number of purchases from the search functionality.
        /// </summary>
        public long PurchasesFromSearches { get { return _purchasesFromSearches; } }

        internal void AddToPurchasesFromSearches(long purchasesFromSearches) {
            _purchasesFromSearches += purchasesFromSearches;
        }

        /// <summary>
        /// Lists all eight counters in field order; the Excel export does not use it.
        /// </summary>
        public override string ToString() {
            return "SessionStatistics{" +
                   "purchases=" + _purchases +
                   ", visits=" + _visits +
                   ", purchasesFromRecommendations=" + _purchasesFromRecommendations +
                   ", recommendationDisplays=" + _recommendationDisplays +
                   ", searches=" + _searches +
                   ", recommendationClicks=" + _recommendationClicks +
                   ", abandonedCarts=" + _abandonedCarts +
                   ", purchasesFromSearches=" + _purchasesFromSearches +
                   '}';
        }
    }

    /// <summary>
    /// Reports the different types of sessions.
    /// </summary>
    public class SessionStatisticsReport : Report {
        /// <summary>
        /// The timeline is stored as the same instance the caller passed, so later changes to that
        /// list show through the Timeline property.
        /// </summary>
        private readonly Timeline<SessionStatistics> _timeline;
        /// <summary>
        /// Length of each slot; Parse uses it to compute every slot's end from its start.
        /// </summary>
        private readonly Duration _resolution;

        /// <summary>
        /// Requires resolution, time_interval and timeline under report; resolution is parsed first
        /// because every slot needs it to compute its end.
        /// </summary>
        public static SessionStatisticsReport Parse(XmlScanner scanner) {
            var root = XmlTree.Parse(scanner);
            CheckElem(root, "function");
            CheckElem(root.FirstChild("function"), "report");

            var report = root.FirstChild("function").FirstChild("report");
            CheckElem(report, "resolution", "time_interval", "timeline");

            var resolution = Duration.Parse(report.FirstChild("resolution").Characters);
            var invl = Time.TimeInterval.Parse(report.FirstChild("time_interval").Characters);

            var timelineXml = report.FirstChild("timeline");
            var timeline = new Timeline<SessionStatistics>();
            // Each child must be a slot with a start attribute and all eight counter elements. A
            // missing piece throws FormatException, and so does any child with another name. Slots
            // are added in XML order and are not sorted or checked for gaps or overlaps.
            foreach (var item in timelineXml.Children) {
                if (!item.Name.Equals("slot")) {
                    throw new FormatException("Unknown element in XML: " + item.Name);
                }
                CheckAttr(item, "start");
                CheckElem(item, "purchases", "visits", "purchases_from_recommendations", "recommendation_displays",
                          "searches", "recommendation_clicks", "abandoned_carts", "purchases_from_searches");
                // The start attribute is parsed with the UTC zone and converted to a DateTime; the
                // end is that start moved forward by one resolution step.
                var slotStartTime = Time.TimePoint.Parse(item.Attributes["start"], TimeZoneInfo.Utc).ToDateTime();
                var slotEndTime = resolution.Forward(slotStartTime);
                var c = new SessionStatistics();
                // Int64.Parse throws on non-numeric text or on values outside the long range,
                // which ends the whole parse.
                c.AddToPurchases(Int64.Parse(item.FirstChild("purchases").Characters));
                c.AddToVisits(Int64.Parse(item.FirstChild("visits").Characters));
                c.AddToPurchasesFromRecommendations(
                    Int64.Parse(item.FirstChild("purchases_from_recommendations").Characters));
                c.AddToRecommendationDisplays(Int64.Parse(item.FirstChild("recommendation_displays").Characters));
                c.AddToSearches(Int64.Parse(item.FirstChild("searches").Characters));
                c.AddToRecommendationClicks(Int64.Parse(item.FirstChild("recommendation_clicks").Characters));
                c.AddToAbandonedCarts(Int64.Parse(item.FirstChild("abandoned_carts").Characters));
                c.AddToPurchasesFromSearches(Int64.Parse(item.FirstChild("purchases_from_searches").Characters));

                // The slot name is empty, so TimeSlot.ToString returns an empty string for these
                // slots.
                timeline.Add(new TimeSlot<SessionStatistics>(slotStartTime, slotEndTime, "", c));
            }

            return new SessionStatisticsReport(root, timeline, invl, resolution);
        }

        /// <summary>
        /// The base checks run first; timeline and resolution must be non-null, and an empty
        /// timeline is accepted.
        /// </summary>
        public SessionStatisticsReport(XmlTree asXml, Timeline<SessionStatistics> timeline, 
                                       Time.TimeInterval invl, Duration resolution) 
            : base(invl, asXml) {
            if (timeline == null) {
                throw new IllegalArgumentException("Argument timeline can not be null");
            }
            if (resolution == null) {
                throw new IllegalArgumentException("Argument resolution can not be null");
            }
            _timeline = timeline;
            _resolution = resolution;
        }

        public Duration Resolution { get { return _resolution; } }

        public Timeline<SessionStatistics> Timeline { get { return _timeline; } }

        /// <summary>
        /// Writes title, resolution and interval rows, a blank row and a column header row, then
        /// one row per slot in timeline order. The resolution cell receives the Duration object
        /// itself.
        /// </summary>
        public override void ExportToExcel(FileInfo f) {
            ExcelWriter writer = new ExcelWriter(f);
            writer.Cell("Session Statistics").NextRow();
            writer.Cell("Resolution").Cell(_resolution).NextRow();
            writer.Cell("Time interval").Cell(TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).
                Cell(TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).NextRow();
            writer.NextRow();

            writer.Cell("Time slot").Cell("Visits").Cell("Purchases").Cell("Searches").Cell("Purchases from Searches").
                Cell("Recommendation displays").Cell("Recommendation clicks").Cell("Purchases from recommendations").Cell("Abandoned carts").
                NextRow();
            foreach (var item in _timeline) {
                var stats = item.Value;
                // Columns follow the header row above, starting with visits rather than the
                // SessionStatistics field order. The slot start is formatted as stored, without
                // the local-zone conversion used for the interval row.
                writer.Cell(item.SlotStartTime.ToString(DateTimeFormat)).
                    Cell(stats.Visits).Cell(stats.Purchases).Cell(stats.Searches).Cell(stats.PurchasesFromSearches).
                    Cell(stats.RecommendationDisplays).Cell(stats.RecommendationClicks).Cell(stats.PurchasesFromRecommendations).Cell(stats.AbandonedCarts);
                writer.NextRow();
            }

            writer.Flush();
            writer.Close();
        }

    }


    /// <summary>
    /// Reports a summary of site visits and their order conversion rates..
    /// </summary>
    public class SessionSummaryReport : Report {

        /// <summary>
        /// The three blocks read from the site, search and recommendation elements; the constructor
        /// allows none of them to be null.
        /// </summary>
        private readonly Summary _site;
        private readonly Summary _search;
        private readonly Summary _recommendation;

        /// <summary>
        /// All four report children are required; the three blocks share one layout, so each goes
        /// through ParseSummary.
        /// </summary>
        public static SessionSummaryReport Parse(XmlScanner scanner) {
            var root = XmlTree.Parse(scanner);
            CheckElem(root, "function");
            CheckElem(root.FirstChild("function"), "report");

            var report = root.FirstChild("function").FirstChild("report");
            CheckElem(report, "time_interval", "site", "search", "recommendation");

            var invl = Time.TimeInterval.Parse(report.FirstChild("time_interval").Characters);

            var site = ParseSummary(report.FirstChild("site"));
            var search = ParseSummary(report.FirstChild("search"));
            var recommendation = ParseSummary(report.FirstChild("recommendation"));

            return new SessionSummaryReport(root, invl, site, search, recommendation);
        }

        /// <summary>
        /// Requires visits, orders and conversion_rate; bounce_rate is optional, and when it is
        /// absent the summary gets Rate.NaN().
        /// </summary>
        private static Summary ParseSummary(XmlTree summary) {
            CheckElem(summary,  "visits", "orders", "conversion_rate");

            var visits = Int64.Parse(summary.FirstChild("visits").Characters);
            var orders = Int64.Parse(summary.FirstChild("orders").Characters);

            var convRateXml = summary.FirstChild("conversion_rate");
            // A null here marks a missing bounce_rate, the same null-on-missing result of
            // FirstChild that CheckElem relies on.
            var bounceRateXml = summary.FirstChild("bounce_rate");

            var convRate = new Rate(StringConversion.ParseJavaDouble(convRateXml.Characters));
            var bounceRate = bounceRateXml == null ? Rate.NaN() : new Rate(StringConversion.ParseJavaDouble(bounceRateXml.Characters));

            // The arguments are visits then orders, matching the Summary constructor rather than
            // its field order.
            return new Summary(visits,orders, convRate, bounceRate);
        }

        public SessionSummaryReport(XmlTree asXml, Time.TimeInterval invl, Summary site, Summary search, Summary recommendation) : base(invl, asXml) {
            if (site == null) {
                throw new IllegalArgumentException("Argument site can not be null");
            }
            if (search == null) {
                throw new IllegalArgumentException("Argument search can not be null");
            }
            if (recommendation == null) {
                throw new IllegalArgumentException("Argument recommendation can not be null");
            }

            _site = site;
            _search = search;
            _recommendation = recommendation;
        }

        public Summary Site { get { return _site; } }

        public Summary Search { get { return _search; } }

        public Summary Recommendation { get { return _recommendation; } }

        /// <summary>
        /// Writes a header row, then one row per block in the order Site, Search, Recommendations.
        /// Bounce rate is the second column, before visits, and a NaN bounce rate goes to the
        /// writer like any other Rate.
        /// </summary>
        public override void ExportToExcel(FileInfo f) {
            ExcelWriter writer = new ExcelWriter(f);

            writer.Cell("Session Summary").NextRow();
            writer.Cell("Time interval")
                .Cell(TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat))
                .Cell(TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).NextRow();
            writer.NextRow();

            writer.Cell("Summary").Cell("Bounce Rate").Cell("Visits").Cell("Orders").Cell("Conversion Rate").NextRow();
            writer.Cell("Site").Cell(_site.BounceRate).Cell(_site.Visits).Cell(_site.Orders).Cell(_site.ConversionRate).NextRow();
            writer.Cell("Search").Cell(_search.BounceRate).Cell(_search.Visits).Cell(_search.Orders).Cell(_search.ConversionRate).NextRow();
            writer.Cell("Recommendations").Cell(_recommendation.BounceRate).Cell(_recommendation.Visits).Cell(_recommendation.Orders).Cell(_recommendation.ConversionRate).NextRow();

            writer.Flush();
            writer.Close();
        }

    }

    /// <summary>
    /// Immutable figures for one summary block: two long counts and two Rate values, where
    /// BounceRate is Rate.NaN() when the XML had no bounce_rate.
    /// </summary>
    public class Summary {
        private readonly long _orders;
        private readonly long _visits;
        private readonly Rate _conversionRate;
        private readonly Rate _bounceRate;

        public Summary(long visits, long orders, Rate conversionRate, Rate bounceRate) {
            _orders = orders;
            _visits = visits;
            _conversionRate = conversionRate;
            _bounceRate = bounceRate;
        }

        public long Orders { get { return _orders; } }

        public long Visits { get { return _visits; } }

        public Rate ConversionRate { get { return _conversionRate; } }

        public Rate BounceRate { get { return _bounceRate; } }
    }

    /// <summary>
    /// A sequence of TimeSlots forming together an interval.
    /// </summary>
    public class Timeline<V> : List<TimeSlot<V>> { }

    /// <summary>
    /// Immutable slot holding a start, an end, a name and a value; ToString returns only the name,
    /// which is empty for slots built by SessionStatisticsReport.Parse.
    /// </summary>
    public class TimeSlot<V> {

        private readonly DateTime _start;
        private readonly DateTime _end;
        private readonly string _name;
        private readonly V _value;

        public TimeSlot(DateTime start, DateTime end, string name, V value) {
            _start = start;
            _end = end;
            _name = name;
            _value = value;
        }

        /// <summary>
        /// Start of the time slot.
        /// Inclusive.
        /// </summary>
        public DateTime SlotStartTime { get { return _start; } }

        /// <summary>
        /// End of the time slot.
        /// Exclusive.
        /// </summary>
        public DateTime SlotEndTime { get { return _end; } }

        /// <summary>
        /// For the session report this is the SessionStatistics parsed for the slot.
        /// </summary>
        public V Value { get { return _value; } }

        public override String ToString() {
            return _name;
        }
    }
}
