// The reports of the cluster stand-in, a plain stand-in for the cluster server and not a rebuild
// of it: each figure is counted plainly from the events recorded in the requested interval.
using System.Globalization;
using System.Xml.Linq;
using Valnovo.ESales.Connector.Report;
using Valnovo.ESales.Connector.Time;
using Valnovo.Util.String;

namespace Stubs
{
    public sealed partial class ClusterStandIn
    {
        /// <summary>Purchased and abandoned units, revenue and margin.</summary>
        sealed class Sales
        {
            public int Units;
            public int Abandoned;
            public double Revenue;
            public double Margin;

            public IEnumerable<XElement> Figures()
            {
                return new[] { new XElement("discount", 0), new XElement("purchased_units", Units), new XElement("abandoned_units", Abandoned),
                    new XElement("revenue", Number(Revenue)), new XElement("margin", Number(Margin)) };
            }
        }

        /// <summary>The document that the Parse method of the report reads: root, function, report.</summary>
        string Report(string name, Dictionary<string, string> query)
        {
            var zone = Zone(query.GetValueOrDefault("time_zone"));
            var interval = TimeInterval.Parse(query["time_interval"]);
            DateTime start = interval.Start(zone).ToDateTime().ToUniversalTime(), end = interval.End(zone).ToDateTime().ToUniversalTime();
            var events = _events.Where(e => e.Time >= start && e.Time < end).ToList();
            var report = new XElement("report", new XElement("time_interval", query["time_interval"]));
            var adKeys = new ListCodec().DecodeList(query.GetValueOrDefault("ad_keys") ?? "");
            int first = int.Parse(query.GetValueOrDefault("window_first") ?? "1"), last = int.Parse(query.GetValueOrDefault("window_last") ?? "100");
            switch (name)
            {
                case "ad_list":
                    var ads = _documents.ContainsKey("ads") ? XDocument.Parse(_documents["ads"]).Root.Elements() : Enumerable.Empty<XElement>();
                    report.Add(new XElement("sections", ads.Select(ad => new XElement("section", new XElement("ad", ad.Elements()), new XElement("conversion", 0), new XElement("ctr", 0)))));
                    break;
                case "ad_conversion":
                    report.Add(new XElement("resolution", query["resolution"]), new XElement("sections", adKeys.Select(key => new XElement("section", Ad(key), new XElement("avg_cr_campaign", 0),
                        new XElement("timeline", Slots(query["resolution"], start, end, events, (slot, inSlot) => slot.Add(new XElement("cr_w_ad", 0),
                            new XElement("cr_wo_ad", Number(Ratio(Count(inSlot, "payment"), Visits(inSlot)))), new XElement("cr_campaign", 0))))))));
                    break;
                case "ad_placement":
                    report.Add(new XElement("sections", adKeys.Select(key => new XElement("section", Ad(key), new XElement("placements")))));
                    break;
                case "ad_order_value":
                    report.Add(new XElement("timeline_type", query["timeline_type"]), new XElement("sections", adKeys.Select(key => new XElement("section", Ad(key),
                        new XElement("timeline", Slots(query["timeline_type"], start, end, events, (slot, inSlot) => slot.Add(new XElement("aov", 0), new XElement("ctr", 0))))))));
                    break;
                case "panel_conversion":
                    report.Add(new XElement("sections", events.Where(e => e.Kind == "panel" && e.Path.StartsWith(query["panel"])).GroupBy(e => e.Path).Select(PanelSection(events))));
                    break;
                case "session_statistics":
                    report.Add(new XElement("resolution", query["resolution"]), new XElement("timeline", Slots(query["resolution"], start, end, events, (slot, inSlot) => slot.Add(
                        new XElement("purchases", Count(inSlot, "payment")), new XElement("visits", Visits(inSlot)), new XElement("purchases_from_recommendations", 0),
                        new XElement("recommendation_displays", Count(inSlot, "panel")), new XElement("searches", Searches(inSlot).Count()),
                        new XElement("recommendation_clicks", Count(inSlot, "click")), new XElement("abandoned_carts", AbandonedCarts(inSlot)), new XElement("purchases_from_searches", 0)))));
                    break;
                case "session_summary":
                    var searchSessions = Searches(events).Select(e => e.SessionKey).ToHashSet();
                    var clickSessions = events.Where(e => e.Kind == "click").Select(e => e.SessionKey).ToHashSet();
                    report.Add(Summary("site", events), Summary("search", events.Where(e => searchSessions.Contains(e.SessionKey)).ToList()),
                        Summary("recommendation", events.Where(e => clickSessions.Contains(e.SessionKey)).ToList()));
                    break;
                case "search_statistics":
                    var searches = Searches(events).ToList();
                    report.Add(SearchCounts("searches_with_hits", searches.Where(e => e.Tickets.Count > 0), searches.Count),
                        SearchCounts("searches_with_no_hits", searches.Where(e => e.Tickets.Count == 0), searches.Count),
                        new XElement("searches_that_boost_conversion", new XElement("searches")), new XElement("searches_that_lower_conversion", new XElement("searches")));
                    break;
                case "product_sales_by_attribute":
                    var sales = SalesByProduct(events);
                    report.Add(new XElement("sections", _products.GroupBy(p => (string)p.Element(query["attribute"]) ?? "").Select(g => new XElement("section", new XElement("name", g.Key),
                        Sum(g.Select(p => sales.GetValueOrDefault((string)p.Element("product_key")))).Figures()))));
                    break;
                case "product_sales_by_time":
                    report.Add(new XElement("timeline_type", query["timeline_type"]), new XElement("timeline", Slots(query["timeline_type"], start, end, events,
                        (slot, inSlot) => slot.Add(Sum(SalesByProduct(inSlot).Values).Figures()))));
                    break;
                case "product_top_sellers":
                    report.Add(new XElement("window_first", first), new XElement("window_last", last), new XElement("sections", SalesByProduct(events)
                        .OrderByDescending(s => query.GetValueOrDefault("sort_by") == "revenue" ? s.Value.Revenue : s.Value.Units).ThenBy(s => s.Key).Skip(first - 1).Take(last - first + 1)
                        .Select((s, i) => new XElement("section", new XElement("rank", first + i), new XElement("product_key", s.Key), s.Value.Figures()))));
                    break;
                case "top_selling_searches":
                    var phrases = Searches(events).GroupBy(e => e.SearchPhrase).Select(g => new { Phrase = g.Key, Units = Sum(SalesByProduct(events.Where(e => g.Any(s => s.SessionKey == e.SessionKey)).ToList()).Values).Units });
                    report.Add(new XElement("window_first", first), new XElement("window_last", last), new XElement("sections", phrases.OrderByDescending(p => p.Units).ThenBy(p => p.Phrase)
                        .Skip(first - 1).Take(last - first + 1).Select((p, i) => new XElement("section", new XElement("rank", first + i), new XElement("phrase", p.Phrase), new XElement("purchased_units", p.Units)))));
                    break;
                default:
                    return null;
            }
            return Xml(new XElement("response", new XElement("function", report)));
        }

        /// <summary>"Z" or "GMT+01:00", as the library sends it.</summary>
        static TimeZoneInfo Zone(string zone)
        {
            if (string.IsNullOrEmpty(zone) || zone == "Z") return TimeZoneInfo.Utc;
            var offset = TimeSpan.Parse(zone.Substring(4), CultureInfo.InvariantCulture);
            return TimeZoneInfo.CreateCustomTimeZone(zone, zone[3] == '-' ? offset.Negate() : offset, zone, zone);
        }

        static string Number(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        static double Ratio(double count, double divisor)
        {
            return divisor == 0 ? 0 : count / divisor;
        }

        static int Count(List<Event> events, string kind)
        {
            return events.Count(e => e.Kind == kind);
        }

        static int Visits(List<Event> events)
        {
            return events.Select(e => e.SessionKey).Distinct().Count();
        }

        static IEnumerable<Event> Searches(List<Event> events)
        {
            return events.Where(e => e.Kind == "panel" && !string.IsNullOrEmpty(e.SearchPhrase));
        }

        static int AbandonedCarts(List<Event> events)
        {
            var paid = events.Where(e => e.Kind == "payment").Select(e => e.SessionKey).ToHashSet();
            return events.Where(e => e.Kind == "adding_to_cart" && !paid.Contains(e.SessionKey)).Select(e => e.SessionKey).Distinct().Count();
        }

        /// <summary>Slots through the interval by a resolution (with their start), or by an aggregating timeline type (with their name).</summary>
        static IEnumerable<XElement> Slots(string type, DateTime start, DateTime end, List<Event> events, Action<XElement, List<Event>> figures)
        {
            var slots = new List<XElement>();
            Func<Event, int> part = null;
            int count = 0;
            switch (TimelineType.Parse(type).ToString())
            {
                case "HOUR_OF_DAY": part = e => e.Time.Hour; count = 24; break;
                case "DAY_IN_WEEK": part = e => WeekDate.NumberForDayOfWeek(e.Time.DayOfWeek) - 1; count = 7; break;
                case "DAY_OF_MONTH": part = e => e.Time.Day - 1; count = 31; break;
            }
            if (part != null)
            {
                for (int i = 0; i < count; i++)
                {
                    var slot = new XElement("slot", new XAttribute("name", count == 24 ? i : i + 1));
                    figures(slot, events.Where(e => part(e) == i).ToList());
                    slots.Add(slot);
                }
                return slots;
            }
            var resolution = Duration.Parse(type);
            for (var slotStart = start; slotStart < end; slotStart = resolution.Forward(slotStart))
            {
                var slot = new XElement("slot", new XAttribute("start", TimePoint.FromDateTime(slotStart).ToString()));
                var slotEnd = resolution.Forward(slotStart);
                figures(slot, events.Where(e => e.Time >= slotStart && e.Time < slotEnd).ToList());
                slots.Add(slot);
            }
            return slots;
        }

        XElement Ad(string key)
        {
            var stored = _documents.ContainsKey("ads") ? XDocument.Parse(_documents["ads"]).Root.Elements().FirstOrDefault(a => (string)a.Element("ad_key") == key) : null;
            return new XElement("ad", stored == null ? new XElement("ad_key", key) : (object)stored.Elements());
        }

        string ProductOfTicket(string ticket)
        {
            return _events.Select(e => e.Tickets.GetValueOrDefault(ticket ?? "")).FirstOrDefault(k => k != null);
        }

        /// <summary>Order lines of payments give purchased units, revenue and margin; adds to cart in sessions without a payment give abandoned units.</summary>
        Dictionary<string, Sales> SalesByProduct(List<Event> events)
        {
            var sales = new Dictionary<string, Sales>();
            Func<string, Sales> of = key => sales.TryGetValue(key, out var s) ? s : sales[key] = new Sales();
            var paid = events.Where(e => e.Kind == "payment").Select(e => e.SessionKey).ToHashSet();
            foreach (var e in events)
            {
                if (e.Kind == "payment" && e.Args.ContainsKey("order"))
                {
                    foreach (var encoded in new ListCodec(';').DecodeList(e.Args["order"]))
                    {
                        var line = new ListCodec(',').DecodeList(encoded);
                        var annotations = new DictionaryCodec('|').DecodeDictionary(line[2]);
                        string key = line[1] == "TICKET" ? ProductOfTicket(line[0]) : line[0].Split(',')[0];
                        if (key == null) continue;
                        int quantity = annotations.ContainsKey("quantity") ? int.Parse(annotations["quantity"]) : 1;
                        double price = double.Parse(annotations.GetValueOrDefault("selling_price") ?? "0", CultureInfo.InvariantCulture);
                        double cost = double.Parse(annotations.GetValueOrDefault("cost") ?? "0", CultureInfo.InvariantCulture);
                        of(key).Units += quantity;
                        of(key).Revenue += quantity * price;
                        of(key).Margin += quantity * (price - cost);
                    }
                }
                string abandoned = e.Kind == "adding_to_cart" && !paid.Contains(e.SessionKey) ? ProductOfTicket(e.Args.GetValueOrDefault("ticket")) : null;
                if (abandoned != null) of(abandoned).Abandoned++;
            }
            return sales;
        }

        static Sales Sum(IEnumerable<Sales> sales)
        {
            var sum = new Sales();
            foreach (var s in sales.Where(s => s != null))
            {
                sum.Units += s.Units;
                sum.Abandoned += s.Abandoned;
                sum.Revenue += s.Revenue;
                sum.Margin += s.Margin;
            }
            return sum;
        }

        /// <summary>Displays of a panel path, then the clicks, adds to cart and payments whose ticket it handed out.</summary>
        static Func<IGrouping<string, Event>, XElement> PanelSection(List<Event> events)
        {
            return panel =>
            {
                var tickets = panel.SelectMany(e => e.Tickets.Keys).ToHashSet();
                Func<string, int> count = kind => events.Count(e => e.Kind == kind && (tickets.Contains(e.Args.GetValueOrDefault("ticket") ?? "")
                    || kind == "payment" && e.Args.ContainsKey("order") && new ListCodec(';').DecodeList(e.Args["order"]).Any(l => tickets.Contains(new ListCodec(',').DecodeList(l)[0]))));
                int displays = panel.Count(), clicks = count("click"), adds = count("adding_to_cart"), payments = count("payment");
                return new XElement("section", new XElement("path", panel.Key), new XElement("display", displays), new XElement("click", clicks),
                    new XElement("adding_to_cart", adds), new XElement("payment", payments), new XElement("ctr", Number(Ratio(clicks, displays))),
                    new XElement("atr", Number(Ratio(adds, displays))), new XElement("ptr", Number(Ratio(payments, displays))));
            };
        }

        static XElement Summary(string name, List<Event> events)
        {
            int visits = Visits(events), orders = Count(events, "payment");
            return new XElement(name, new XElement("visits", visits), new XElement("orders", orders), new XElement("conversion_rate", Number(Ratio(orders, visits))));
        }

        static XElement SearchCounts(string name, IEnumerable<Event> searches, int all)
        {
            var counted = searches.GroupBy(e => e.SearchPhrase).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).ToList();
            return new XElement(name, new XElement("total_rate", Number(Ratio(counted.Sum(g => g.Count()), all))), new XElement("searches", counted.Select((g, i) =>
                new XElement("search", new XElement("rank", i + 1), new XElement("phrase", g.Key), new XElement("count", g.Count()), new XElement("search_rate", Number(Ratio(g.Count(), all)))))));
        }
    }
}
