/*
 * Reads a time-sliced product sales report from XML and writes it to an Excel file. Parse walks
 * function, report and timeline, and turns each slot element into one entry in each of five
 * parallel timelines: discount, purchased units, abandoned units, revenue and margin. All five
 * entries share the slot's start, end and name. Every slot is added to all five in the same order,
 * so index i means the same slot in each; ExportToExcel relies on this when it reads them side by
 * side. The XML tree and the interval are kept in the base Report.
 */
namespace Valnovo.ESales.Connector.Report
{
    public class ProductSalesByTimeReport : Report
    {
        private readonly Timeline<double> _discount;
        private readonly Timeline<int> _purchasedUnits;
        private readonly Timeline<int> _abandonedUnits;
        private readonly Timeline<double> _revenue;
        private readonly Timeline<double> _margin;
        private readonly TimelineType _timelineType;


        /// <summary>
        /// Expects a root holding function, which holds report, which must offer timeline_type,
        /// time_interval and timeline. Each level is passed to CheckElem with those names before
        /// FirstChild reads it. The timeline type is parsed before the slots because its Resolution
        /// sets each slot's end.
        /// </summary>
        public static ProductSalesByTimeReport Parse(Valnovo.Util.Xml.XmlScanner scanner)
        {
            Valnovo.Util.Xml.XmlTree tree = Valnovo.Util.Xml.XmlTree.Parse(scanner);
            Valnovo.ESales.Connector.Report.Report.CheckElem(tree, "function");
            Valnovo.ESales.Connector.Report.Report.CheckElem(tree.FirstChild("function"), "report");
            Valnovo.Util.Xml.XmlTree reportTree = tree.FirstChild("function").FirstChild("report");
            Valnovo.ESales.Connector.Report.Report.CheckElem(reportTree, "timeline_type", "time_interval", "timeline");
            Valnovo.ESales.Connector.Time.TimeInterval interval = Valnovo.ESales.Connector.Time.TimeInterval.Parse(reportTree.FirstChild("time_interval").Characters);
            TimelineType timelineType = Valnovo.ESales.Connector.Report.TimelineType.Parse(reportTree.FirstChild("timeline_type").Characters);
            Valnovo.Util.Xml.XmlTree timelineTree = reportTree.FirstChild("timeline");
            Timeline<double> discount = new Timeline<double>();
            Timeline<int> purchasedUnits = new Timeline<int>();
            Timeline<int> abandonedUnits = new Timeline<int>();
            Timeline<double> revenue = new Timeline<double>();
            Timeline<double> margin = new Timeline<double>();
            // Every child of timeline must be named slot. Any other name stops parsing with a
            // FormatException, so no report is built from a partly read timeline.
            foreach (Valnovo.Util.Xml.XmlTree slot in timelineTree.Children)
            {
                if (!slot.Name.Equals("slot"))
                {
                    throw new Valnovo.Util.Xml.FormatException("Unknown element in XML: " + slot.Name);
                }
                // Without a start attribute, both bounds stay DateTime.MinValue, and such a slot
                // still gets an entry in every timeline.
                System.DateTime start = System.DateTime.MinValue;
                System.DateTime end = System.DateTime.MinValue;
                string startText;
                if (slot.Attributes.TryGetValue("start", out startText))
                {
                    // The start text is read in the local time zone, the same zone ExportToExcel
                    // uses when printing the interval. The end comes from the timeline type's
                    // Resolution.Forward, so slot length follows the report type rather than the
                    // XML.
                    start = Valnovo.ESales.Connector.Time.TimePoint.Parse(startText, System.TimeZoneInfo.Local).ToDateTime();
                    end = timelineType.Resolution.Forward(start);
                }
                AddToTimelines(discount, purchasedUnits, abandonedUnits, revenue, margin, slot, start, end);
            }
            return new ProductSalesByTimeReport(tree, interval, discount, purchasedUnits, abandonedUnits, revenue, margin, timelineType);
        }

        /// <summary>
        /// Appends one slot to each of the five timelines, all sharing start, end and name. A
        /// missing name attribute becomes the empty string. Decimal figures go through
        /// ParseJavaDouble. Unit counts go through int.Parse, which throws FormatException for
        /// non-numeric text and OverflowException for values beyond int range.
        /// </summary>
        private static void AddToTimelines(Timeline<double> discount, Timeline<int> purchasedUnits, Timeline<int> abandonedUnits, Timeline<double> revenue, Timeline<double> margin, Valnovo.Util.Xml.XmlTree slot, System.DateTime start, System.DateTime end)
        {
            string name;
            slot.Attributes.TryGetValue("name", out name);
            if (name == null)
            {
                name = "";
            }
            discount.Add(new TimeSlot<double>(start, end, name, Valnovo.ESales.Connector.StringConversion.ParseJavaDouble(slot.FirstChild("discount").Characters)));
            purchasedUnits.Add(new TimeSlot<int>(start, end, name, int.Parse(slot.FirstChild("purchased_units").Characters)));
            abandonedUnits.Add(new TimeSlot<int>(start, end, name, int.Parse(slot.FirstChild("abandoned_units").Characters)));
            revenue.Add(new TimeSlot<double>(start, end, name, Valnovo.ESales.Connector.StringConversion.ParseJavaDouble(slot.FirstChild("revenue").Characters)));
            margin.Add(new TimeSlot<double>(start, end, name, Valnovo.ESales.Connector.StringConversion.ParseJavaDouble(slot.FirstChild("margin").Characters)));
        }

        /// <summary>
        /// Each null timeline or timeline type throws IllegalArgumentException, checked in
        /// parameter order, so the first null argument is the one reported. The interval and the
        /// raw XML tree go to the base Report.
        /// </summary>
        public ProductSalesByTimeReport(Valnovo.Util.Xml.XmlTree asXml, Valnovo.ESales.Connector.Time.TimeInterval interval, Timeline<double> discount, Timeline<int> purchasedUnits, Timeline<int> abandonedUnits, Timeline<double> revenue, Timeline<double> margin, TimelineType timelineType)
            : base(interval, asXml)
        {
            if (discount == null)
            {
                throw new IllegalArgumentException("Argument discount can't be null.");
            }
            if (purchasedUnits == null)
            {
                throw new IllegalArgumentException("Argument purchasedUnits can't be null.");
            }
            if (abandonedUnits == null)
            {
                throw new IllegalArgumentException("Argument abandonedUnits can't be null.");
            }
            if (revenue == null)
            {
                throw new IllegalArgumentException("Argument revenue can't be null.");
            }
            if (margin == null)
            {
                throw new IllegalArgumentException("Argument margin can't be null.");
            }
            if (timelineType == null)
            {
                throw new IllegalArgumentException("Argument timelineType can't be null.");
            }
            this._discount = discount;
            this._purchasedUnits = purchasedUnits;
            this._abandonedUnits = abandonedUnits;
            this._revenue = revenue;
            this._margin = margin;
            this._timelineType = timelineType;
        }

        public Timeline<double> Discount
        {
            get
            {
                return this._discount;
            }
        }

        public Timeline<int> PurchasedUnits
        {
            get
            {
                return this._purchasedUnits;
            }
        }

        public Timeline<int> AbandonedUnits
        {
            get
            {
                return this._abandonedUnits;
            }
        }

        public Timeline<double> Revenue
        {
            get
            {
                return this._revenue;
            }
        }

        public Timeline<double> Margin
        {
            get
            {
                return this._margin;
            }
        }

        public TimelineType TimelineType
        {
            get
            {
                return this._timelineType;
            }
        }

        /// <summary>
        /// Writes a title row, the timeline type, and the interval's start and end in local time
        /// using Report.DateTimeFormat. Then it writes a blank row, a header row, one row per slot,
        /// and a closing blank row. Doubles use two decimals, so 3.5 is written as "3.50".
        /// </summary>
        public override void ExportToExcel(System.IO.FileInfo f)
        {
            string decimalFormat = "0.00";
            ExcelWriter writer = new ExcelWriter(f);
            writer.Cell("Time aggregated product sales").NextRow();
            writer.Cell("Timeline type").Cell(_timelineType).NextRow();
            writer.Cell("Time interval").Cell(TimeInterval.Start(System.TimeZoneInfo.Local).ToDateTime().ToString(Valnovo.ESales.Connector.Report.Report.DateTimeFormat)).Cell(TimeInterval.End(System.TimeZoneInfo.Local).ToDateTime().ToString(Valnovo.ESales.Connector.Report.Report.DateTimeFormat)).NextRow();
            writer.NextRow();
            writer.Cell("Time slot").Cell("Purchased units").Cell("Abandoned units").Cell("Revenue").Cell("Margin").Cell("Discount").NextRow();
            // The discount timeline sets the row count. The other four are read at the same index,
            // which lines up because Parse adds to all five together.
            for (int i = 0; i < _discount.Count; ++i)
            {
                System.DateTime start = _discount[i].SlotStartTime;
                // The discount slot's string form labels the row. When that string is empty, the
                // start time's default string form is used instead.
                string slotName = _discount[i].ToString();
                if (slotName.Length == 0)
                {
                    slotName = start.ToString();
                }
                int purchase = _purchasedUnits[i].Value;
                string pu = purchase.ToString();
                int abandoned = _abandonedUnits[i].Value;
                string au = abandoned.ToString();
                double revenue = _revenue[i].Value;
                // NaN figures become empty cells rather than the text NaN.
                string r = System.Double.IsNaN(revenue) ? "" : revenue.ToString(decimalFormat);
                double margin = _margin[i].Value;
                string m = System.Double.IsNaN(margin) ? "" : margin.ToString(decimalFormat);
                double discount = _discount[i].Value;
                string d = System.Double.IsNaN(discount) ? "" : discount.ToString(decimalFormat);
                // Cells follow the header order, which differs from the field order because
                // discount comes last.
                writer.Cell(slotName).Cell(pu).Cell(au).Cell(r).Cell(m).Cell(d).NextRow();
            }
            writer.NextRow();
            writer.Flush();
            writer.Close();

        }
    }
}
