/*
 * Checks each report that Reporter builds from events sent in the constructor. Every test instance
 * starts its own cluster and folder, imports products and one ad, replays two sessions, and
 * creates _reporter for market SE over the hour before and the hour of the current time. The
 * expected numbers all follow from those sessions; the test lines trace them. Dispose stops the
 * cluster and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Stubs;
using Valnovo.ESales.Connector;
using Valnovo.ESales.Connector.Report;
using Valnovo.ESales.Connector.Time;
using Xunit;
using IllegalArgumentException = Valnovo.ESales.Connector.IllegalArgumentException;

namespace Connector.Tests
{
    /// <summary>Reports counted from the events sent before them.</summary>
    public class ReportTests : IDisposable
    {
        readonly ClusterStandIn _cluster = ClusterStandIn.Start();
        readonly OnPremConnector _connector;
        readonly Reporter _reporter;
        readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Session s1 searches "shoe", clicks p1, adds p1 to the cart and pays for two p1 at 10
        /// (cost 4) and one p2 by its ticket at 5; session s2 adds p3 to the cart and pays nothing.
        /// </summary>
        public ReportTests()
        {
            // The reporter sends the current culture as its locale; this machine's may be the invariant one, which has none.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            // The cluster must be running and connected before the products, ad and sessions below
            // are sent to it.
            _connector = StandIn.Connect(_cluster);
            // Renaming the third product from Hat to Shoe lets the shoe search find several
            // products, while the later hat search finds none.
            _connector.ImportProducts(StandIn.Text(StandIn.Products.Replace("<title>Hat</title>", "<title>Shoe</title>")), "products");
            _connector.ImportAds(StandIn.Text("<ads><ad><ad_key>a1</ad_key><campaign>x</campaign></ad></ads>"), "ads");
            var s1 = _connector.Session("s1", "c1", "SE");
            var found = s1.Panel("/search/hits").RetrieveContent(new Dictionary<string, string> { { "search_phrase", "shoe" } }).ResultAsProducts().List;
            s1.NotifyClick(found[0].Ticket);
            s1.NotifyAddingToCart(found[0].Ticket);
            var order = new Order();
            // p1: two at 10 with cost 4 gives revenue 20 and margin (10-4)×2 = 12; p2 is added by
            // its search ticket at 5 with no cost.
            order.AddProduct("p1").PutQuantity(2).PutUnitSellingPrice(10).PutUnitCost(4);
            order.AddTicket(found[1].Ticket).PutUnitSellingPrice(5);
            s1.NotifyPayment(order);
            var s2 = _connector.Session("s2", "c2", "SE");
            // s2 puts the third listed product in its cart and never pays, which gives one
            // abandoned cart; window_last=0 makes the hat search display nothing.
            s2.NotifyAddingToCart(s2.Panel("/list").RetrieveContent().ResultAsProducts().List[2].Ticket);
            s2.Panel("/search/hits").RetrieveContent(new Dictionary<string, string> { { "search_phrase", "hat" }, { "window_last", "0" } });
            // Hours(-1, 1) spans the previous and the current hour, so the events just sent fall
            // inside it.
            _reporter = _connector.Reporter("SE", Hours(-1, 1));
        }

        static TimeInterval Hours(int from, int to)
        {
            var now = DateTime.Now;
            // The current time cut down to the whole hour, so the slots line up with hour
            // boundaries.
            var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Local);
            return TimeInterval.Create(hour.AddHours(from), hour.AddHours(to));
        }

        public void Dispose()
        {
            _cluster.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void TopSellersFollowFromTheOrdersAndCarts()
        {
            // Trace: p1 has rank 1, 2 units, revenue 20, margin 12 and none abandoned; p2 has 1
            // unit and revenue 5; p3 has none bought and 1 abandoned.
            var sections = _reporter.ProductTopSellers(null, null, 1, 10).Sections;
            Assert.Equal(new[] { "p1", "p2", "p3" }, sections.Select(s => s.ProductKey));
            Assert.Equal((1, 2, 20.0, 12.0, 0), (sections[0].Rank, sections[0].PurchasedUnits, sections[0].Revenue, sections[0].Margin, sections[0].AbandonedUnits));
            Assert.Equal((1, 5.0), (sections[1].PurchasedUnits, sections[1].Revenue));
            Assert.Equal((0, 1), (sections[2].PurchasedUnits, sections[2].AbandonedUnits));
            // With sorting by revenue, window 2..2 keeps only the second section, p2.
            var window = _reporter.ProductTopSellers(FilterBuilder.Attribute("brand", "x"), new Facets("color", "red"), "revenue", 2, 2);
            Assert.Equal((2, 2), (window.WindowFirst, window.WindowLast));
            Assert.Equal("p2", window.Sections.Single().ProductKey);
            // No events fall three to two hours back, so the report is empty.
            Assert.Empty(_connector.Reporter("SE", Hours(-3, -2)).ProductTopSellers(null, null, 1, 10).Sections);
        }

        [Fact]
        public void SessionReportsCountVisitsSearchesAndCarts()
        {
            // An hourly resolution over the two-hour interval gives two adjacent slots; only the
            // current one holds events.
            var statistics = _reporter.SessionStatistics(Duration.Parse("PT1H"));
            Assert.Equal(2, statistics.Timeline.Count);
            var now = statistics.Timeline[1].Value;
            Assert.Equal((2L, 1L, 2L, 3L, 1L, 1L), (now.Visits, now.Purchases, now.Searches, now.RecommendationDisplays, now.RecommendationClicks, now.AbandonedCarts));
            Assert.Equal(0, statistics.Timeline[0].Value.Visits);
            Assert.Equal(statistics.Timeline[0].SlotEndTime, statistics.Timeline[1].SlotStartTime);

            var summary = _reporter.SessionSummary();
            // One order in two visits gives a conversion rate of 0.5, and the bounce rate comes
            // back as NaN.
            Assert.Equal((2L, 1L, 0.5), (summary.Site.Visits, summary.Site.Orders, summary.Site.ConversionRate.Value));
            Assert.Equal((1L, 1L), (summary.Recommendation.Visits, summary.Recommendation.Orders));
            Assert.True(double.IsNaN(summary.Site.BounceRate.Value));

            var searches = _reporter.SearchStatistics();
            Assert.Equal("shoe", searches.SearchesWithHits.Single().Phrase);
            // One of the two searches had hits, which gives a rate of 0.5.
            Assert.Equal(0.5, searches.SearchesWithHitsTotalRate.Value);
            Assert.Equal(("hat", 1), (searches.SearchesWithNoHits.Single().Phrase, searches.SearchesWithNoHits.Single().Count));
            Assert.Empty(searches.SearchesThatBoostConversion);

            var phrases = _reporter.TopSellingSearches(null, 1, 5).Sections;
            // The shoe search led to 3 units (2 p1 and 1 p2); hat ranks second with none.
            Assert.Equal(("shoe", 3), (phrases[0].Phrase, phrases[0].PurchasedUnits));
            Assert.Equal(("hat", 0, 2), (phrases[1].Phrase, phrases[1].PurchasedUnits, phrases[1].Rank));
        }

        [Fact]
        public void SalesByAttributeAndTime()
        {
            // Title Shoe covers p1 (2 bought, revenue 20) and the renamed p3 (1 abandoned); Shirt
            // is p2.
            var byTitle = _reporter.ProductSalesByAttribute("title", null, "revenue").Sections;
            Assert.Equal(new[] { "Shoe", "Shirt" }, byTitle.Select(s => s.Name));
            Assert.Equal((2, 1, 20.0), (byTitle[0].PurchasedUnits, byTitle[0].AbandonedUnits, byTitle[0].Revenue));

            // HourOfDay gives 24 slots, and the 3 units fall in the current UTC hour; margin
            // totals 12 + 5 = 17, since p2 has no cost.
            var byHour = _reporter.ProductSalesByTime(TimelineType.HourOfDay, null);
            Assert.Equal(24, byHour.PurchasedUnits.Count);
            var hour = byHour.PurchasedUnits.Single(s => s.Value > 0);
            Assert.Equal((DateTime.UtcNow.Hour.ToString(), 3), (hour.ToString(), hour.Value));
            Assert.Equal(17.0, byHour.Margin.Sum(s => s.Value));

            // Hourly slots over the interval give 0 and 3 units, with revenue 20 + 5 = 25 in the
            // current slot.
            var byResolution = _reporter.ProductSalesByTime(TimelineType.Create(Duration.Parse("PT1H")), null, new Facets("a", "b"));
            Assert.Equal(new[] { 0, 3 }, byResolution.PurchasedUnits.Select(s => s.Value));
            Assert.Equal(25.0, byResolution.Revenue[1].Value);
        }

        [Fact]
        public void PanelConversionCountsByTheTicketsAPathHandedOut()
        {
            // /search/hits was shown in both searches and led to one click, one cart and one
            // payment, so the CTR is 1/2.
            var sections = _reporter.PanelConversion("/search").Sections;
            var hits = sections.Single();
            Assert.Equal(("/search/hits", 2, 1, 1, 1), (hits.Path.ToString(), hits.Display, hits.Click, hits.AddingToCart, hits.Payment));
            Assert.Equal(0.5, hits.Ctr.Value);
            var list = _reporter.PanelConversion("/list").Sections.Single();
            Assert.Equal((1, 0, 1), (list.Display, list.Click, list.AddingToCart));
        }

        [Fact]
        public void AdReportsHaveASectionPerAd()
        {
            // The single imported ad a1 with its campaign attribute x.
            var adList = _reporter.AdList(null, null).Sections.Single();
            Assert.Equal("a1", adList.Ad.Key);
            Assert.Equal("x", adList.Ad.Attributes().Single().Value);
            var keys = new List<string> { "a1", "a2" };
            // A section comes back for every key asked for, including a2, which was never
            // imported.
            var conversion = _reporter.AdConversion(keys, Duration.Parse("PT1H")).Sections;
            Assert.Equal(new[] { "a1", "a2" }, conversion.Select(s => s.Ad.Key));
            Assert.Equal(0.5, conversion[0].ConversionRateWithoutAd[1].Value.Value);
            Assert.Empty(_reporter.AdPlacement(keys).Sections[1].Placements);
            // DayInWeek gives seven slots, and the last one is labelled 7.
            var orderValue = _reporter.AdOrderValue(keys, TimelineType.DayInWeek).Sections[0];
            Assert.Equal(7, orderValue.Aovs.Count);
            Assert.Equal("7", orderValue.Ctrs[6].ToString());
        }

        [Fact]
        public void ReportsExportToXmlAndExcel()
        {
            var report = _reporter.PanelConversion("/search");
            // ExportToXml returns a stream that XDocument can load, with the path at
            // function/report/sections/section/path under the root.
            var xml = XDocument.Load(report.ExportToXml());
            Assert.Equal("/search/hits", (string)xml.Root.Element("function").Element("report").Element("sections").Element("section").Element("path"));
            var file = new FileInfo(System.IO.Path.Combine(_folder, "report.csv"));
            // ExportToExcel writes semicolon-separated lines, here the rank, the product key and 2
            // units.
            _reporter.ProductTopSellers(null, null, 1, 10).ExportToExcel(file);
            var lines = File.ReadAllLines(file.FullName);
            Assert.Contains(lines, l => l.StartsWith("1;p1;") && l.Contains(";2;"));

            var keys = new List<string> { "a1" };
            _reporter.AdOrderValue(keys, TimelineType.DayInWeek).ExportToExcel(file);
            Assert.StartsWith("7;", File.ReadAllLines(file.FullName).Last(l => l.Length > 0));
            var conversion = _reporter.AdConversion(keys, Duration.Parse("PT1H"));
            conversion.ExportToExcel(file);
            // The header line holds the interval's start and end in local time, formatted with
            // Report.DateTimeFormat.
            Assert.Contains("Time interval;" + conversion.TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(Report.DateTimeFormat) + ";"
                + conversion.TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(Report.DateTimeFormat), File.ReadAllLines(file.FullName));
        }

        [Fact]
        public void TimeZoneAndLocaleAreSent()
        {
            // Time zone and locale set on the reporter are sent URL-encoded with the next request,
            // and the locale uses an underscore.
            _reporter.TimeZone = "GMT+01:00";
            _reporter.CultureInfo = new CultureInfo("sv-SE");
            _reporter.SessionSummary();
            string request = _connector.ServerLog(0, "requests.log").Split('\n').Last(l => l.Contains("session_summary"));
            Assert.Contains("time_zone=GMT%2B01%3A00", request);
            Assert.Contains("locale=sv_SE", request);
            Assert.Contains("market=SE", request);
            Assert.Throws<IllegalArgumentException>(() => _reporter.TimeZone = null);
        }

        [Fact]
        public void ArgumentsAreChecked()
        {
            var keys = new List<string>();
            // An empty or null ad key list, a null duration or timeline, an empty path, and a
            // missing market or interval are all refused.
            Assert.Throws<IllegalArgumentException>(() => _reporter.AdConversion(keys, Duration.Parse("P1D")));
            Assert.Throws<IllegalArgumentException>(() => _reporter.AdConversion(new List<string> { "a" }, null));
            Assert.Throws<IllegalArgumentException>(() => _reporter.AdPlacement(null));
            Assert.Throws<IllegalArgumentException>(() => _reporter.AdOrderValue(new List<string> { "a" }, null));
            Assert.Throws<IllegalArgumentException>(() => _reporter.PanelConversion(""));
            Assert.Throws<IllegalArgumentException>(() => _reporter.SessionStatistics(null));
            Assert.Throws<IllegalArgumentException>(() => _reporter.ProductSalesByTime(null, null));
            Assert.Throws<IllegalArgumentException>(() => _connector.Reporter(null, Hours(0, 1)));
            Assert.Throws<IllegalArgumentException>(() => _connector.ReporterForUnknownMarket(null));
        }

        [Fact]
        public void AMissingElementRaisesReportException()
        {
            // Parsing directly with XmlScanner raises FormatException when a required element is
            // missing.
            Assert.Throws<Valnovo.Util.Xml.FormatException>(() => PanelConversionReport.Parse(new Valnovo.Util.Xml.XmlScanner(StandIn.Text("<response><function><report><sections/></report></function></response>"))));
            Assert.Throws<Valnovo.Util.Xml.FormatException>(() => SessionStatisticsReport.Parse(new Valnovo.Util.Xml.XmlScanner(StandIn.Text("<response><report/></response>"))));
            // Through the connector, the same FormatException reaches the caller wrapped in
            // ReportException as its InnerException.
            var connector = OnPremConnector.GetOrCreate("broken-reports:1", (host, port) => new StandIn.AnsweringClient("broken-reports:1", "<response><function/></response>"));
            var e = Assert.Throws<ReportException>(() => connector.ReporterForUnknownMarket(Hours(0, 1)).SessionSummary());
            Assert.IsType<Valnovo.Util.Xml.FormatException>(e.InnerException);
        }
    }
}
