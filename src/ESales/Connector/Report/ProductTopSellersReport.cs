/*
 * Reads a ranked top-sellers report from XML and writes it to an Excel sheet. Parse walks function
 * and report, reads the time interval and the window_first and window_last bounds, and turns each
 * section element into an immutable Section holding one ranked product row. The constructor wraps
 * the parsed list in a ReadOnlyList, which Sections returns. ExportToExcel writes the interval and
 * window bounds as a header block, then one row per section in list order.
 */
namespace Valnovo.ESales.Connector.Report
{
    public class ProductTopSellersReport : Report
    {

        /// <summary>
        /// Kept in the order the section elements appear in the XML; nothing here sorts them by
        /// rank.
        /// </summary>
        private readonly System.Collections.Generic.IList<Section> sections;
        /// <summary>
        /// Copied straight from window_first and window_last, and echoed in the export's header
        /// block.
        /// </summary>
        private readonly int windowFirst;
        private readonly int windowLast;

        /// <summary>
        /// One report row: rank, product key, optional variant key and the sales figures, all fixed
        /// at construction and exposed through read-only properties.
        /// </summary>
        public class Section
        {
            private int _rank;
            private string _productKey;
            private string _variantKey;
            private double _discount;
            private int _purchasedUnits;
            private int _abandonedUnits;
            private double _revenue;
            private double _margin;

            public Section(int rank, string productKey, string variantKey, double discount, int purchasedUnits, int abandonedUnits, double revenue, double margin)
            {
                this._rank = rank;
                this._productKey = productKey;
                this._variantKey = variantKey;
                this._discount = discount;
                this._purchasedUnits = purchasedUnits;
                this._abandonedUnits = abandonedUnits;
                this._revenue = revenue;
                this._margin = margin;
            }

            public int Rank
            {
                get
                {
                    return _rank;
                }
            }

            public string ProductKey
            {
                get
                {
                    return _productKey;
                }
            }

            public string VariantKey
            {
                get
                {
                    return _variantKey;
                }
            }

            public double Discount
            {
                get
                {
                    return _discount;
                }
            }

            public int PurchasedUnits
            {
                get
                {
                    return _purchasedUnits;
                }
            }

            public int AbandonedUnits
            {
                get
                {
                    return _abandonedUnits;
                }
            }

            public double Revenue
            {
                get
                {
                    return _revenue;
                }
            }

            public double Margin
            {
                get
                {
                    return _margin;
                }
            }

        }

        /// <summary>
        /// Expects function and report with time_interval and sections, each level passed to
        /// CheckElem before FirstChild reads it. The window bounds are parsed with int.Parse, which
        /// throws on non-numeric text or values outside int range.
        /// </summary>
        public static ProductTopSellersReport Parse(Valnovo.Util.Xml.XmlScanner scanner)
        {
            Valnovo.Util.Xml.XmlTree tree = Valnovo.Util.Xml.XmlTree.Parse(scanner);
            Valnovo.ESales.Connector.Report.Report.CheckElem(tree, "function");
            Valnovo.ESales.Connector.Report.Report.CheckElem(tree.FirstChild("function"), "report");
            Valnovo.Util.Xml.XmlTree reportTree = tree.FirstChild("function").FirstChild("report");
            Valnovo.ESales.Connector.Report.Report.CheckElem(reportTree, "time_interval", "sections");
            Valnovo.ESales.Connector.Time.TimeInterval interval = Valnovo.ESales.Connector.Time.TimeInterval.Parse(reportTree.FirstChild("time_interval").Characters);
            int windowFirst = int.Parse(reportTree.FirstChild("window_first").Characters);
            int windowLast = int.Parse(reportTree.FirstChild("window_last").Characters);
            System.Collections.Generic.List<Section> sections = new System.Collections.Generic.List<Section>();
            foreach (Valnovo.Util.Xml.XmlTree sectionTree in reportTree.FirstChild("sections").Children)
            {
                // Only section children are accepted under sections; any other name aborts with
                // FormatException.
                if (!sectionTree.Name.Equals("section"))
                {
                    throw new Valnovo.Util.Xml.FormatException("Unknown element in XML: " + sectionTree.Name);
                }
                // CheckElem gets the six names a section is expected to carry. variant_key is not
                // among them and is handled as optional below.
                Valnovo.ESales.Connector.Report.Report.CheckElem(sectionTree, "product_key", "discount", "purchased_units", "abandoned_units", "revenue", "margin");
                Valnovo.Util.Xml.XmlTree element;
                element = sectionTree.FirstChild("rank");
                int rank = int.Parse(element.Characters);
                element = sectionTree.FirstChild("product_key");
                string productKey = element.Characters;
                // When variant_key is absent, FirstChild yields null, so variantKey stays null and
                // Section stores it that way.
                element = sectionTree.FirstChild("variant_key");
                string variantKey = null;
                if (element != null)
                {
                    variantKey = element.Characters;
                }
                element = sectionTree.FirstChild("discount");
                // Decimal figures use ParseJavaDouble, while rank and unit counts use int.Parse.
                double discount = Valnovo.ESales.Connector.StringConversion.ParseJavaDouble(element.Characters);
                element = sectionTree.FirstChild("purchased_units");
                int purchasedUnits = int.Parse(element.Characters);
                element = sectionTree.FirstChild("abandoned_units");
                int abandonedUnits = int.Parse(element.Characters);
                element = sectionTree.FirstChild("revenue");
                double revenue = Valnovo.ESales.Connector.StringConversion.ParseJavaDouble(element.Characters);
                element = sectionTree.FirstChild("margin");
                double margin = Valnovo.ESales.Connector.StringConversion.ParseJavaDouble(element.Characters);
                Section section = new Section(rank, productKey, variantKey, discount, purchasedUnits, abandonedUnits, revenue, margin);
                sections.Add(section);
            }
            return new ProductTopSellersReport(tree, sections, interval, windowFirst, windowLast);
        }

        public System.Collections.Generic.IList<Section> Sections
        {
            get
            {
                return sections;
            }
        }

        public int WindowFirst
        {
            get
            {
                return windowFirst;
            }
        }

        public int WindowLast
        {
            get
            {
                return windowLast;
            }
        }

        /// <summary>
        /// A null list throws IllegalArgumentException. The interval and the XML tree go to the
        /// base Report.
        /// </summary>
        public ProductTopSellersReport(Valnovo.Util.Xml.XmlTree asXml, System.Collections.Generic.List<Section> sections, Valnovo.ESales.Connector.Time.TimeInterval interval, int windowFirst, int windowLast)
            : base(interval, asXml)
        {
            if (sections == null)
            {
                throw new IllegalArgumentException("Argument sections can't be null");
            }
            // Stored wrapped in ReadOnlyList, so Sections returns the wrapper rather than the List
            // passed in.
            this.sections = new Valnovo.Util.Collection.ReadOnlyList<Section>(sections);
            this.windowFirst = windowFirst;
            this.windowLast = windowLast;
        }

        /// <summary>
        /// Writes the title, the interval's start and end in local time, the first and last window
        /// bounds, and a blank row. Then it writes the header cells and one row per section.
        /// </summary>
        public override void ExportToExcel(System.IO.FileInfo file)
        {
            string decimalFormat = "0.00";

            ExcelWriter writer = new ExcelWriter(file);
            writer.Cell("Product sales report").NextRow();
            writer.Cell("Time interval").Cell(TimeInterval.Start(System.TimeZoneInfo.Local).ToDateTime().ToString(Valnovo.ESales.Connector.Report.Report.DateTimeFormat)).Cell(TimeInterval.End(System.TimeZoneInfo.Local).ToDateTime().ToString(Valnovo.ESales.Connector.Report.Report.DateTimeFormat)).NextRow();
            writer.Cell("Window first").Cell(windowFirst).NextRow();
            writer.Cell("Window last").Cell(windowLast).NextRow();
            writer.NextRow();

            // The header row is left open here. Each loop pass starts with NextRow, so every
            // section gets its own row below the header, and no blank row follows the last one.
            writer.Cell("Rank");
            writer.Cell("Product key");
            writer.Cell("Variant key");
            writer.Cell("Purchased units");
            writer.Cell("Abandoned units");
            writer.Cell("Revenue");
            writer.Cell("Margin");
            writer.Cell("Discount");
            foreach (Section section in sections)
            {

                writer.NextRow();

                writer.Cell(section.Rank);
                writer.Cell(section.ProductKey);
                writer.Cell(section.VariantKey);
                writer.Cell(section.PurchasedUnits);
                writer.Cell(section.AbandonedUnits);
                // The three decimal figures use two decimals, so 1234.5 is written as "1234.50".
                writer.Cell(section.Revenue.ToString(decimalFormat));
                writer.Cell(section.Margin.ToString(decimalFormat));
                // Discount is written last to match the header, even though Section takes it
                // before the unit counts.
                writer.Cell(section.Discount.ToString(decimalFormat));
            }

            writer.Flush();
            writer.Close();
        }

    }
}
