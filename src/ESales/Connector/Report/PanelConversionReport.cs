using System;
using System.Collections.Generic;
using Valnovo.ESales.Connector.Time;
using Valnovo.Util.Collection;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector.Report
{
    /// <summary>
    /// A report of the displays, clicks, add to carts and purchases for paths of panels in a time interval.
    /// </summary>
    /// <see cref="Connector.PanelConversion(PanelConversionRequest)"/>
    public class PanelConversionReport: Report
    {
        /// <summary>
        /// This label is used when a section has no panel_type element.
        /// </summary>
        internal static readonly string UnknownPanelType = "unknown";
        private readonly IList<Section> _sections;

        /// <summary>
        /// Parses an XML response from the eSales Percolator to an object hierarchy.
        /// </summary>
        public static new PanelConversionReport Parse(XmlScanner scanner)
        {
            XmlTree asXml = XmlTree.Parse(scanner);
            // A response with no root element is rejected with a clear message before CheckElem is
            // called.
            if (asXml == null)
            {
                throw new Valnovo.Util.Xml.FormatException("Missing root in XML.");
            }
            CheckElem(asXml, "function");
            CheckElem(asXml.FirstChild("function"), "report");
            XmlTree report = asXml.FirstChild("function").FirstChild("report");
            CheckElem(report, "time_interval", "sections");
            TimeInterval invl = TimeInterval.Parse(report.FirstChild("time_interval").Characters);
            var sections = new List<Section>();
            foreach (XmlTree section in report.FirstChild("sections").Children)
            {
                if (!section.Name.Equals("section")) throw new Valnovo.Util.Xml.FormatException("Unknown element in XML: " + section.Name);
                // These eight elements are mandatory. Revenue, units, display name and panel type
                // are optional and read with defaults below.
                CheckElem(section, "path", "display", "click", "adding_to_cart", "payment", "ctr", "atr", "ptr");
                Path path = Path.Parse(section.FirstChild("path").Characters);
                // Counts are parsed with int.Parse, so a non-integer or overflowing count throws
                // for the whole report.
                int display = int.Parse(section.FirstChild("display").Characters);
                int click = int.Parse(section.FirstChild("click").Characters);
                int addingToCart = int.Parse(section.FirstChild("adding_to_cart").Characters);
                int payment = int.Parse(section.FirstChild("payment").Characters);
                var ctr = new Rate(section.FirstChild("ctr").Characters.ParseJavaDouble());
                var atr = new Rate(section.FirstChild("atr").Characters.ParseJavaDouble());
                var ptr = new Rate(section.FirstChild("ptr").Characters.ParseJavaDouble());
                // A missing revenue becomes 0 rather than NaN, so it cannot be told apart from a
                // real revenue of zero.
                double revenue = GetOptional(section.FirstChild("revenue"), 0);
                int units = GetOptionalInt(section.FirstChild("units"), 0);
                // The display name falls back to the path's simple name, which is why the Section
                // constructor can require it to be non-null.
                string displayName = GetOptional(section.FirstChild("display_name"), path.SimpleName);
                string panelType = GetOptional(section.FirstChild("panel_type"), UnknownPanelType);
                Section panelSection = new Section(displayName, panelType, path, display, click, addingToCart,
                    payment, revenue, units, ctr, atr, ptr);

                sections.Add(panelSection);
            }

            return new PanelConversionReport(asXml, invl, sections);
        }

        /// <summary>
        /// These helpers return the default only when the element is absent. An element that is
        /// present but empty is still parsed and may throw.
        /// </summary>
        private static int GetOptionalInt(XmlTree element, int defaultVal)
        {
            if (element != null)
            {
                return int.Parse(element.Characters);
            }

            return defaultVal;
        }

        private static double GetOptional(XmlTree element, double defaultVal)
        {
            if (element != null)
            {
                return element.Characters.ParseJavaDouble();
            }
            
            return defaultVal;
        }

        private static string GetOptional(XmlTree element, string defaultVal)
        {
            if (element != null)
            {
                return element.Characters;
            }

            return defaultVal;
        }

    	/// <summary>
        /// Constructs a <c>PanelConversionReport</c>.
        /// </summary>
        /// <exception cref="IllegalArgumentException">if any invalid argument.</exception>
        public PanelConversionReport(XmlTree asXml, TimeInterval invl, List<Section> sections) 
            : base(invl, asXml)
        {
            if (sections == null)
            {
                throw new IllegalArgumentException("Argument sections can not be null");
            }
            // The list is wrapped read-only and keeps the order of the response.
            _sections = new ReadOnlyList<Section>(sections);
        }

        /// <summary>
        /// A sorted list of <see cref="Section"/>s.
        /// </summary>
        public IList<Section> Sections { get { return _sections; } }

        /// <summary>
        /// Writes a single table with one row per path. The column order must match the header row,
        /// and each rate follows the count it is based on.
        /// </summary>
        public override void ExportToExcel(System.IO.FileInfo f)
        {
            ExcelWriter excelWriter = new ExcelWriter(f);
            excelWriter.Cell("Conversion Rate for Panels").NextRow();
            excelWriter.Cell("Time interval")
                .Cell(TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat))
                .Cell(TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).NextRow();
            excelWriter.NextRow();
            excelWriter.Cell("Display name").Cell("Panel type").Cell("Path").Cell("Displays").Cell("Clicks").Cell("Clicks/Displays")
                .Cell("Add to carts").Cell("Add to carts/Displays").Cell("Purchases").Cell("Purchases/Displays").Cell("Revenue").Cell("Units").NextRow();
            foreach (var section in Sections)
            {
                // The rates are printed through Rate.ToString as two-decimal percents in the local
                // culture's format.
                excelWriter.Cell(section.DisplayName).Cell(section.PanelType).Cell(section.Path).Cell(section.Display).Cell(section.Click).Cell(section.Ctr)
                    .Cell(section.AddingToCart).Cell(section.Atr).Cell(section.Payment).Cell(section.Ptr).Cell(section.Revenue).Cell(section.Units).NextRow();
            }
            excelWriter.Flush();
            excelWriter.Close();
        }

        /// <summary>
    	/// A section represents a Path of panels to be displayed and its performance in clicks, displays,
    	/// add to carts and purchases for the requested time interval.
    	/// </summary>
        public class Section
        {
            private readonly string _displayName;
            private readonly string _panelType;
            private readonly int _display;
            private readonly int _click;
            private readonly int _addingToCart;
            private readonly int _payment;
            private readonly double _revenue;
            private readonly int _units;
            private readonly Path _path;
            private readonly Rate _ctr;
            private readonly Rate _atr;
            private readonly Rate _ptr;

            #region constructors

            /// <summary>
            /// Construct a new <see cref="PanelConversionReport.Section"/> instance.
            /// </summary>
            public Section(string displayName, string panelType, Path path, int display, int click, int addingToCart, int payment, double revenue,
                int units, Rate ctr, Rate atr, Rate ptr)
            {
                // The path and display name are required. Panel type and the rates may be null and
                // are printed as empty cells.
                if (path == null) throw new IllegalArgumentException("Path can not be null.");
                if (displayName == null) throw new IllegalArgumentException("Display name can not be null.");
                _displayName = displayName;
                _panelType = panelType;
                _path = path;
                _display = display;
                _click = click;
                _addingToCart = addingToCart;
                _payment = payment;
                _revenue = revenue;
                _units = units;
                _ctr = ctr;
                _atr = atr;
                _ptr = ptr;
            }

            /// <summary>
            /// Construct a new <see cref="PanelConversionReport.Section"/> instance.
            /// </summary>
            [Obsolete("As of eSales 3.37.1, please use Section(string, string, Path, int, int, int, int, double, int, Rate, Rate, Rate) instead.", false)]
            public Section(string displayName, string panelType, Path path, int display, int click, int addingToCart, int payment, double revenue,
                Rate ctr, Rate atr, Rate ptr) : this(displayName, panelType, path, display, click, addingToCart, payment, revenue, 0, ctr, atr, ptr)
            {

            }

            /// <summary>
            /// Construct a new <see cref="PanelConversionReport.Section"/> instance.
            /// </summary>
            [Obsolete("As of eSales 3.20, please use Section(string, string, Path, int, int, int, int, double, int, Rate, Rate, Rate) instead.", false)]
            public Section(Path path, int display, int click, int addingToCart, int payment, double revenue,
                Rate ctr, Rate atr, Rate ptr)
                : this(path == null ? null : path.SimpleName, UnknownPanelType, path, display, click, addingToCart, payment, revenue, 0, ctr, atr, ptr)
            {

            }

            /// <summary>
            /// Construct a new <see cref="PanelConversionReport.Section"/> instance.
            /// </summary>
            [Obsolete("As of eSales 3.12, please use Section(string, string, Path, int, int, int, int, double, int, Rate, Rate, Rate) instead.", false)]
            public Section(Path path, int display, int click, int addingToCart, int payment, Rate ctr, Rate atr, Rate ptr, Rate itr)
                : this(path, display, click, addingToCart, payment, 0, ctr, atr, ptr)
            {

            }

            #endregion

            /// <summary>
            /// Returns the Displayname.
            /// </summary>
            public string DisplayName { get { return _displayName; } }

            /// <summary>
            /// Returns the PanelType.
            /// </summary>
            public string PanelType { get { return _panelType; } }


            /// <summary>
            /// Returns the Path this section represents.
            /// </summary>
            public Path Path { get { return _path; } }

            /// <summary>
            /// Returns the number of displays of this section's path within the enclosing report's interval.
            /// </summary>
            public int Display { get { return _display; } }

            /// <summary>
            /// Returns the number of clicks within this section's path within the enclosing report's interval.
            /// </summary>
            public int Click { get { return _click; } }

            /// <summary>
            /// Returns the number of add to carts within this section's path within the enclosing report's interval.
            /// </summary>
            public int AddingToCart { get { return _addingToCart; } }

            /// <summary>
            /// Returns the number of purchases within this section's path within the enclosing report's interval.
            /// </summary>
            public int Payment { get { return _payment; } }

            /// <summary>
            /// Returns the revenue for a section during the time interval if a <see cref="AccountingEvent"/> has been created during the time interval.
            /// </summary>
            public double Revenue { get { return _revenue; } }

            /// <summary>
            /// Returns the number of units purchased for a section during the report time interval.
            /// </summary>
            public int Units { get { return _units; } }

            /// <summary>
            /// Returns the conversion rate from displays to clicks within this section's path, within the enclosing report's interval().
            /// </summary>
            public Rate Ctr { get { return _ctr; } }

            /// <summary>
            /// Returns the conversion rate from clicks to add to carts within this section's path within the enclosing report's interval.
            /// </summary>
            public Rate Atr { get { return _atr; } }

            /// <summary>
            /// Returns the conversion rate from add to carts to purchases within this section's path within the enclosing report's interval.
            /// </summary>
            public Rate Ptr { get { return _ptr; } }

            /// <summary>
            /// Returns the conversion rate from displays to purchases within this section's path within the enclosing report's interval.
            /// </summary>
            [Obsolete("As of eSales 3.12, please use Ctr() instead.", false)]
            public Rate Itr { get { return _ctr; } }

            public override string ToString()
            {
                return "Section{" +
                       "displayName='" + _displayName + '\'' + ", panelType='" + _panelType + '\'' + ", path=" + _path +
                       ", display=" + _display + ", click=" + _click + ", addingToCart=" + _addingToCart + ", payment="
                       + _payment + ", revenue=" + _revenue + ", units=" + _units + ", ctr=" + _ctr + ", atr=" + _atr + ", ptr=" + _ptr + "}";
            }
        }
    }
}
