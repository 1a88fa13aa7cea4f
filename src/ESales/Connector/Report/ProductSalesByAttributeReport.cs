/*
 * Parses an XML report reply into per-section sales figures and writes them to an Excel sheet.
 * Parse walks the function/report path, checks the required children, reads the time interval, and
 * turns every section element into an immutable Section. The finished list, the parsed tree and
 * the interval go to the constructor, and the base Report keeps the tree for XML export.
 * ExportToExcel reads only the stored sections and the inherited interval.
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
    /// Reports the sales relating to out-of-stock and/or discount of products.
    /// </summary>
    public class ProductSalesByAttributeReport : Report {
        /// <summary>
        /// Holds the sections in the order Parse met them in the XML, wrapped in ReadOnlyList by
        /// the constructor.
        /// </summary>
        private readonly IList<Section> _sections;

        /// <summary>
        /// One parsed section element; all six values are set once in the constructor and never
        /// change afterwards. ExportToExcel writes a NaN in Discount, Revenue or Margin as an empty
        /// cell.
        /// </summary>
        public class Section {

            private readonly string _name;
            private readonly double _discount;
            private readonly int _purchasedUnits;
            private readonly int _abandonedUnits;
            private readonly double _revenue;
            private readonly double _margin;

            public Section(string name, double discount, 
                           int purchasedUnits, int abandonedUnits, 
                           double revenue, double margin) {
                _name = name;
                _discount = discount;
                _purchasedUnits = purchasedUnits;
                _abandonedUnits = abandonedUnits;
                _revenue = revenue;
                _margin = margin;
            }

            public string Name { get { return _name; } }

            public double Discount { get { return _discount; } }

            public int PurchasedUnits { get { return _purchasedUnits; } }

            public int AbandonedUnits { get { return _abandonedUnits; } }

            public double Revenue { get { return _revenue; } }

            public double Margin { get { return _margin; } }

        }

        /// <summary>
        /// Builds the tree from the scanner, then requires the function/report path and, under
        /// report, both time_interval and sections. A missing element raises the library
        /// FormatException naming the element and its parent. Only presence is checked, so extra
        /// siblings are ignored, and where a name repeats FirstChild uses the first one.
        /// </summary>
        public static ProductSalesByAttributeReport Parse(XmlScanner scanner) {
            var root = XmlTree.Parse(scanner);
            CheckElem(root, "function");
            CheckElem(root.FirstChild("function"), "report");

            var report = root.FirstChild("function").FirstChild("report");
            CheckElem(report, "time_interval", "sections");

            var invl = Time.TimeInterval.Parse(report.FirstChild("time_interval").Characters);

            var sections = new List<Section>();

            var sectionsXml = report.FirstChild("sections");
            // Every child of sections must be named section or parsing stops with FormatException;
            // an empty sections element yields a report with no sections.
            foreach (var item in sectionsXml.Children) {
                if (!item.Name.Equals("section")) {
                    throw new FormatException("Unknown element in XML: " + item.Name);
                }
                CheckElem(item, "name", "discount", "purchased_units", "abandoned_units", "revenue", "margin");

                var name = item.FirstChild("name").Characters;
                // Discount, revenue and margin go through ParseJavaDouble, while the unit counts
                // use Int32.Parse, which throws on non-numeric text or on values outside the int
                // range.
                var discount = StringConversion.ParseJavaDouble(item.FirstChild("discount").Characters);
                var purchasedUnits = Int32.Parse(item.FirstChild("purchased_units").Characters);
                var abandonedUnits = Int32.Parse(item.FirstChild("abandoned_units").Characters);
                var revenue = StringConversion.ParseJavaDouble(item.FirstChild("revenue").Characters);
                var margin = StringConversion.ParseJavaDouble(item.FirstChild("margin").Characters);


                var sec = new Section(name, discount, purchasedUnits, abandonedUnits, revenue, margin);
                sections.Add(sec);
            }

            // The whole root tree, not just the report element, is handed on, so ExportToXml
            // writes the reply as it was parsed.
            return new ProductSalesByAttributeReport(root, sections, invl);
        }

        public IList<Section> Sections { get { return _sections; } }

        /// <summary>
        /// The base constructor runs first and rejects a null interval or tree; this body then
        /// throws IllegalArgumentException for null sections.
        /// </summary>
        public ProductSalesByAttributeReport(XmlTree asXml, List<Section> sections, Time.TimeInterval interval)
            : base(interval, asXml) {
            if (sections == null) {
                throw new IllegalArgumentException("Argument sections can't be null.");
            }

            _sections = new ReadOnlyList<Section>(sections);
        }

        public override void ExportToExcel(FileInfo f) {
            var writer = new ExcelWriter(f);
            writer.Cell("Product sales report").NextRow();
            writer.Cell("Time interval").Cell(TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).
                Cell(TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).NextRow();
            // This header row is left open; the NextRow at the top of the loop closes it, so each
            // section starts its own row and no empty row follows the last one. With no sections,
            // the sheet ends on the header row.
            writer.Cell("Name");
            writer.Cell("Purchased units");
            writer.Cell("Abandoned units");
            writer.Cell("Revenue");
            writer.Cell("Margin");
            writer.Cell("Discount");
            // Custom format with two decimals, using the current culture's decimal separator:
            // 1234.5 becomes 1234.50 (or 1234,50), and -3 becomes -3.00.
            var moneyFormat = "0.00";
            foreach (var sec in _sections) {
                writer.NextRow();
                writer.Cell(sec.Name);
 	            writer.Cell(sec.PurchasedUnits);
 	            writer.Cell(sec.AbandonedUnits);
 	            // NaN values become empty cells instead of being formatted; Discount uses the same
 	            // two-decimal format as the money columns.
 	            writer.Cell((double.IsNaN(sec.Revenue) ? "" : sec.Revenue.ToString(moneyFormat)));
 	            writer.Cell((double.IsNaN(sec.Margin) ? "" : sec.Margin.ToString(moneyFormat)));
 	            writer.Cell((double.IsNaN(sec.Discount) ? "" : sec.Discount.ToString(moneyFormat)));
            }

            writer.Flush();
            writer.Close();
        }
    }
}
