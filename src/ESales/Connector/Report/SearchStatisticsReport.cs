/*
 * Parses an XML reply holding four lists of search phrases and writes them to an Excel sheet.
 * Parse checks the function/report path and the five required report children. It sends the two
 * hit lists through ParseSearchCounts, which returns a total rate together with its entries, and
 * the two conversion lists through ParseSearchConversion. The results go to the constructor, which
 * rejects nulls and wraps each list in ReadOnlyList. ExportToExcel writes the four lists as blocks
 * separated by blank rows, in the order hits, no hits, boost, lower.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Valnovo.Util.Collection;
using Valnovo.Util.Xml;
using Valnovo.ESales.Connector.Time;
using FormatException = Valnovo.Util.Xml.FormatException;

namespace Valnovo.ESales.Connector.Report {

    /// <summary>
    /// Reports how well the searches quiered in a site are performing.
    /// </summary>
    public class SearchStatisticsReport : Report {

        /// <summary>
        /// The two total rates come from total_rate in the hit and no-hit elements; the conversion
        /// lists carry no total.
        /// </summary>
        private readonly Rate _searchesWithHitsRate;
        private readonly IList<SearchCount> _searchesWithHits;
        private readonly Rate _searchesWithNoHitsRate;
        private readonly IList<SearchCount> _searchesWithNoHits;
        private readonly IList<SearchConversion> _searchesThatBoost;
        private readonly IList<SearchConversion> _searchesThatLower;

        /// <summary>
        /// If any of the five report children is missing, FormatException is thrown before any list
        /// is read. Only presence is checked, so extra elements under report are ignored.
        /// </summary>
        public static SearchStatisticsReport Parse(XmlScanner scanner) {
            var root = XmlTree.Parse(scanner);
            CheckElem(root, "function");
            CheckElem(root.FirstChild("function"), "report");

            var report = root.FirstChild("function").FirstChild("report");
            CheckElem(report, "time_interval", "searches_with_hits", "searches_with_no_hits",
                "searches_that_boost_conversion", "searches_that_lower_conversion");

            var invl = Time.TimeInterval.Parse(report.FirstChild("time_interval").Characters);

            var searchesWithHits = report.FirstChild("searches_with_hits");
            var searchesWithNoHits = report.FirstChild("searches_with_no_hits");
            var searchesBoostConv = report.FirstChild("searches_that_boost_conversion");
            var searchesLowerConv = report.FirstChild("searches_that_lower_conversion");

            // Hits and no hits share one element layout, so one helper reads both and hands back
            // the rate and the list together in a SearchCountList.
            var hits = ParseSearchCounts(searchesWithHits);
            var nohits = ParseSearchCounts(searchesWithNoHits);

            var boostConversion = ParseSearchConversion(searchesBoostConv);
            var lowerConversion = ParseSearchConversion(searchesLowerConv);

            return new SearchStatisticsReport(root, invl, hits.totalRate, hits.searches,
                                              nohits.totalRate, nohits.searches,
                                              boostConversion, lowerConversion);
        }

        /// <summary>
        /// Requires total_rate and searches, then reads each search child in XML order. Rank comes
        /// from the rank element rather than from position, so the list is neither sorted nor
        /// renumbered here. A child not named search throws FormatException; an empty searches
        /// element gives an empty list.
        /// </summary>
        private static SearchCountList ParseSearchCounts(XmlTree searchesXml) {
            CheckElem(searchesXml, "total_rate", "searches");
            var totalRateSearches = StringConversion.ParseJavaDouble(searchesXml.FirstChild("total_rate").Characters);
            var searches = new List<SearchCount>();

            foreach (var item in searchesXml.FirstChild("searches").Children) {
                if (!item.Name.Equals("search")) {
                    throw new FormatException("Unknown element in XML: " + item.Name);
                }
                CheckElem(item, "rank", "phrase", "count", "search_rate");
                // int.Parse throws on non-numeric text or on values outside the int range, which
                // aborts the whole report.
                var rank = int.Parse(item.FirstChild("rank").Characters);
                var phrase = item.FirstChild("phrase").Characters;
                var hts = int.Parse(item.FirstChild("count").Characters);
                var searchRate = StringConversion.ParseJavaDouble(item.FirstChild("search_rate").Characters);
                // The constructor takes phrase, count, rate and then rank, which differs from the
                // order the elements are read in.
                searches.Add(new SearchCount(phrase, hts, new Rate(searchRate), rank));
            }

            return new SearchCountList(new Rate(totalRateSearches), searches);
        }

        /// <summary>
        /// Follows the same walk as ParseSearchCounts but has no total_rate; each entry also needs
        /// conversion_rate and impact, both parsed as doubles and wrapped in Rate.
        /// </summary>
        private static List<SearchConversion> ParseSearchConversion(XmlTree searchesXml) {
            CheckElem(searchesXml, "searches");
            var searches = new List<SearchConversion>();

            foreach (var item in searchesXml.FirstChild("searches").Children) {
                if (!item.Name.Equals("search")) {
                    throw new FormatException("Unknown element in XML: " + item.Name);
                }
                CheckElem(item, "rank", "phrase", "count", "conversion_rate", "impact");
                var rank = int.Parse(item.FirstChild("rank").Characters);
                var phrase = item.FirstChild("phrase").Characters;
                var cnt = int.Parse(item.FirstChild("count").Characters);
                var convRate = StringConversion.ParseJavaDouble(item.FirstChild("conversion_rate").Characters);
                var impact = StringConversion.ParseJavaDouble(item.FirstChild("impact").Characters);
                searches.Add(new SearchConversion(phrase, cnt, new Rate(convRate), new Rate(impact), rank));
            }
            return searches;
        }

        /// <summary>
        /// The base checks for interval and tree run first. Then each of the six arguments is
        /// checked in parameter order, and the first null one throws IllegalArgumentException. The
        /// lists are stored through ReadOnlyList and the rates as given.
        /// </summary>
        public SearchStatisticsReport(XmlTree asXml, TimeInterval invl, 
                                      Rate searchesWithHitsRate, List<SearchCount> searchesWithHits,
                                      Rate searchesWithNoHitsRate, List<SearchCount> searchesWithNoHits,
                                      List<SearchConversion> searchesThatBoost, List<SearchConversion> searchesThatLower)
            : base(invl, asXml) {

            if (searchesWithHitsRate == null) {
                throw new IllegalArgumentException("Argument searchesWithHitsRate can not be null");
            }
            if (searchesWithHits == null) {
                throw new IllegalArgumentException("Argument searchesWithHits can not be null");
            }
            if (searchesWithNoHitsRate == null) {
                throw new IllegalArgumentException("Argument searchesWithNoHitsRate can not be null");
            }
            if (searchesWithNoHits == null) {
                throw new IllegalArgumentException("Argument searchesWithNoHits can not be null");
            }

            if (searchesThatBoost == null) {
                throw new IllegalArgumentException("Argument searchesThatBoost can not be null");
            }
            if (searchesThatLower == null) {
                throw new IllegalArgumentException("Argument searchesThatLower can not be null");
            }

            _searchesWithHitsRate = searchesWithHitsRate;
            _searchesWithHits = new ReadOnlyList<SearchCount>(searchesWithHits);
            _searchesWithNoHitsRate = searchesWithNoHitsRate;
            _searchesWithNoHits = new ReadOnlyList<SearchCount>(searchesWithNoHits);
            _searchesThatBoost = new ReadOnlyList<SearchConversion>(searchesThatBoost);
            _searchesThatLower = new ReadOnlyList<SearchConversion>(searchesThatLower);

        }

        public IList<SearchCount> SearchesWithHits { get { return _searchesWithHits; } }

        public Rate SearchesWithHitsTotalRate { get { return _searchesWithHitsRate; } }

        public IList<SearchCount> SearchesWithNoHits { get { return _searchesWithNoHits; } }

        public Rate SearchesWithNoHitsTotalRate { get { return _searchesWithNoHitsRate; } }

        public IList<SearchConversion> SearchesThatBoostConversion { get { return _searchesThatBoost; } }

        public IList<SearchConversion> SearchesThatLowerConversion { get { return _searchesThatLower; } }

        /// <summary>
        /// Writes a title row, an interval row with start and end taken in the local time zone, and
        /// a blank row. Then come four blocks, each with a heading row, a column header row and one
        /// row per entry, separated by blank rows. Rates go to the writer's Cell as Rate objects,
        /// except Impact.
        /// </summary>
        public override void ExportToExcel(FileInfo f) {
            var writer = new ExcelWriter(f);

            writer.Cell("Search Statistics").NextRow();
            writer.Cell("Time interval")
                .Cell(TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat))
                .Cell(TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).NextRow();
            writer.NextRow();

            // The block's total rate sits on the heading row as the third cell, after the label
            // cell.
            writer.Cell("Searches with Hits").Cell("Total search rate").Cell(_searchesWithHitsRate).NextRow();
            writer.Cell("Rank").Cell("Phrase").Cell("Count").Cell("Search rate").NextRow();
            foreach (var search in _searchesWithHits) {
                writer.Cell(search.Rank).Cell(search.Phrase).Cell(search.Count).Cell(search.SearchRate).NextRow();
            }

            writer.NextRow();

            writer.Cell("Searches with No Hits").Cell("Total search rate").Cell(_searchesWithNoHitsRate).NextRow();
            writer.Cell("Rank").Cell("Phrase").Cell("Count").Cell("Search rate").NextRow();
            foreach (var search in _searchesWithNoHits) {
                writer.Cell(search.Rank).Cell(search.Phrase).Cell(search.Count).Cell(search.SearchRate).NextRow();
            }

            writer.NextRow();

            writer.Cell("Searches that Boost Conversion").NextRow();
            writer.Cell("Rank").Cell("Phrase").Cell("Count").Cell("Conversion rate").Cell("Impact").NextRow();
            foreach (var search in _searchesThatBoost) {
                // A NaN impact becomes an empty cell; otherwise the text returned by PerMille(2)
                // is written, so impact is the only rate turned into a string here.
                var impact = Double.IsNaN(search.Impact.Value) ? "" : search.Impact.PerMille(2);
                writer.Cell(search.Rank).Cell(search.Phrase).Cell(search.Count).Cell(search.ConversionRate).Cell(impact)
                    .NextRow();
            }

            writer.NextRow();

            writer.Cell("Searches that Lower Conversion").NextRow();
            writer.Cell("Rank").Cell("Phrase").Cell("Count").Cell("Conversion rate").Cell("Impact").NextRow();
            foreach (var search in _searchesThatLower) {
                var impact = Double.IsNaN(search.Impact.Value) ? "" : search.Impact.PerMille(2);
                writer.Cell(search.Rank).Cell(search.Phrase).Cell(search.Count).Cell(search.ConversionRate).Cell(impact)
                    .NextRow();
            }

            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// One phrase from the hit or no-hit lists; it is immutable after construction, and its
        /// constructor takes rank last.
        /// </summary>
        public class SearchCount {

            private readonly string _phrase;
            private readonly int _count;
            private readonly Rate _searchRate;
            private readonly int _rank;

            public SearchCount(string phrase, int count, Rate searchRate, int rank) {
                _phrase = phrase;
                _count = count;
                _searchRate = searchRate;
                _rank = rank;
            }

            public string Phrase { get { return _phrase; } }

            public int Count { get { return _count; } }

            public Rate SearchRate { get { return _searchRate; } }

            public int Rank { get { return _rank; } }
        }

        /// <summary>
        /// One phrase from the boost or lower lists, with its conversion rate and impact; it is
        /// immutable after construction, and its constructor takes rank last.
        /// </summary>
        public class SearchConversion {

            private readonly string _phrase;
            private readonly int _count;
            private readonly Rate _convRate;
            private readonly Rate _impact;
            private readonly int _rank;

            public SearchConversion(string phrase, int count, Rate convRate, Rate impact, int rank) {
                _phrase = phrase;
                _count = count;
                _convRate = convRate;
                _impact = impact;
                _rank = rank;
            }

            public string Phrase { get { return _phrase; } }

            public int Count { get { return _count; } }

            public Rate ConversionRate { get { return _convRate; } }

            public Rate Impact { get { return _impact; } }

            public int Rank { get { return _rank; } }
        }


        /// <summary>
        /// A private pair that lets ParseSearchCounts return the total rate and the entry list from
        /// one call; Parse unpacks both fields straight away, so the pair never leaves this class.
        /// </summary>
        private class SearchCountList {
            internal readonly Rate totalRate;
            internal readonly List<SearchCount> searches;

            internal SearchCountList(Rate total, List<SearchCount> searches) {
                this.totalRate = total;
                this.searches = searches;
            }
        }

    }

   
}
