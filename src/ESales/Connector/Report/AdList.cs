using System;
using System.Collections.Generic;
using Valnovo.ESales.Connector.Time;
using Valnovo.Util.Collection;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector.Report
{
	/// <summary>
	/// A report of the Ads that can be displayed, and its performance data in a time interval.<br/>
	/// If the report is requested with <see cref="Connector.AdList(AdRequest)"/> the performance data metrics CTR 
	/// and Conversion is given for each returned Ad (for more information about the metrics see <see cref="AdList.Section"/>).
	/// </summary>
    public class AdList : Report
    {
        private readonly IList<Section> _sections;

        /// <summary>
        /// Parses an XML response from the eSales Percolator to an object hierarchy.
        /// </summary>
        public static new AdList Parse(XmlScanner scanner)
        {
            // Each step below checks that an element exists before descending into it, so a
            // malformed response fails with a format error that names the missing element.
            XmlTree asXml = XmlTree.Parse(scanner);
            CheckElem(asXml, "function");
            CheckElem(asXml.FirstChild("function"), "report");
            XmlTree report = asXml.FirstChild("function").FirstChild("report");
            CheckElem(report, "time_interval", "sections");
            // The interval is stored on the base report; every export prints its start and end in
            // the local time zone.
            TimeInterval invl = TimeInterval.Parse(report.FirstChild("time_interval").Characters);
            var sections = new List<Section>();
            foreach (XmlTree section in report.FirstChild("sections").Children)
            {
                // Only "section" children are accepted under "sections". Any other element rejects
                // the whole response rather than being skipped.
                if (!section.Name.Equals("section")) throw new Valnovo.Util.Xml.FormatException("Unknown element in XML: " + section.Name);
                CheckElem(section, "ad");
                double conversion = section.FirstChild("conversion").Characters.ParseJavaDouble();
                double ctr = section.FirstChild("ctr").Characters.ParseJavaDouble();
                XmlTree ad = section.FirstChild("ad");
                CheckElem(ad, "ad_key");
                // The ad key is taken out first so it becomes the Ad's identity. Every other child
                // of "ad" is kept as a free-form name/value attribute in document order.
                var a = new Ad(ad.FirstChild("ad_key").Characters);
                foreach (XmlTree child in ad.Children)
                {
                    string elemName = child.Name;
                    // This skips "ad_key" so it is not stored twice, once as the key and once as
                    // an attribute.
                    if (!elemName.Equals("ad_key"))
                    {
                        string elemVal = child.Characters;
                        a.AddAttribute(elemName, elemVal);
                    }
                }
                // The conversion rate goes first and the CTR second, matching the Section
                // constructor's parameter order. Swapping them would silently mislabel both
                // metrics.
                sections.Add(new Section(a, new Rate(conversion), new Rate(ctr)));
            }

            return new AdList(asXml, sections, invl);
        }

       /// <summary>
        /// Constructs an <c>Report.AdList</c>.
        /// </summary>
        /// <exception cref="IllegalArgumentException">if any invalid argument.</exception>
        public AdList(XmlTree asXml, List<Section> sections, TimeInterval invl) : base(invl, asXml)
        {
            if (sections == null)
            {
                throw new IllegalArgumentException("Argument sections can not be null");
            }
            // Sections are wrapped read-only, so callers cannot reorder or edit the list whose
            // order came from the request's sorting.
            _sections = new ReadOnlyList<Section>(sections);
        }

        /// <summary>
        /// A sorted list of <see cref="AdList.Section"/>s.
        /// The order of the sections depends on the sorting requested in a <see cref="AdRequest"/>.
        /// </summary>
        public IList<Section> Sections { get { return _sections; } }

        /// <summary>
        /// Writes a semicolon-separated file in this layout: a title row, an interval row, then one
        /// block per ad with its key, its attributes, and its conversion and CTR as percent
        /// strings. The file is overwritten.
        /// </summary>
        public override void ExportToExcel(System.IO.FileInfo f)
        {
            ExcelWriter excelWriter = new ExcelWriter(f);
            excelWriter.Cell("Ad List").NextRow();
            excelWriter.Cell("Time interval")
                .Cell(TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat))
                .Cell(TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).NextRow();
               
            foreach (var ads in Sections)
            {
                var ad = ads.Ad;
                // Empty rows separate the ad blocks so each block stands apart when the file is
                // opened in Excel.
                excelWriter.NextRow();
                excelWriter.Cell("Ad").NextRow();
                excelWriter.Cell("ad_key").Cell(ad.Key).NextRow();
                foreach (var attribute in ad.Attributes()) {
                    excelWriter.Cell(attribute.Name).Cell(attribute.Value).NextRow();
                }
                excelWriter.NextRow();
                excelWriter.Cell("conversion").Cell(ads.Conversion).NextRow();
                excelWriter.Cell("ctr").Cell(ads.Ctr).NextRow();
                excelWriter.NextRow();
            }
            // Flushing before closing makes sure buffered rows reach the file before it is
            // released.
            excelWriter.Flush();
            excelWriter.Close();
        }

        /// <summary>
        /// A section represents an Ad that is to be displayed and it's performance in the requested time interval.
        /// </summary>
        public class Section
        {
            private readonly Ad _ad;
            private readonly Rate _conversion;
            private readonly Rate _ctr;

            /// <summary>
            /// Construct a new <see cref="AdList.Section"/> instance.
            /// </summary>
            public Section(Ad ad, Rate conversion, Rate ctr)
            {
                _ad = ad;
                _conversion = conversion;
                _ctr = ctr;
            }

            /// <summary>
            /// The Ad that should be displayed in the section.
            /// </summary>
            public Ad Ad { get { return _ad; } }

            /// <summary>
            /// The Rating how well the Ad performs in terms of click to add to cart rate, from the Time interval given in the main report.
            /// If no data is available <code>Conversion.Value</code> will be NaN.
            /// </summary>
            public Rate Conversion { get { return _conversion; } }

            /// <summary>
            /// The click through rate for the Ad, from the Time interval given in the main report.
            /// If no data is available <code>Ctr.Value</code> will be NaN.
            /// </summary>
            public Rate Ctr { get { return _ctr; } }
        }
    }
}
