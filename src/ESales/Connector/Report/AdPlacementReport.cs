/*
 * Turns an ad placement report response into objects and writes it out as a semicolon-separated
 * sheet. Parse walks function/report, reads the time interval, then builds one Section for each
 * section element. Each Section holds an Ad keyed by ad_key, with every other child of ad kept as
 * an attribute, plus one Placement for each child of placements. The constructor stores the
 * sections in a ReadOnlyList. ExportToExcel walks Sections in that order and writes the interval,
 * then each ad's key and attributes, then one row per placement.
 */
using System;
using System.Collections.Generic;
using Valnovo.ESales.Connector.Time;
using Valnovo.Util.Collection;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector.Report
{
	/// <summary>
	/// A report of the placements for Ads in a time interval, a placement is the panel type on which
	/// the ad is displayed and the clicks and displays on the placement.
	/// </summary>
    public class AdPlacementReport : Report
    {
        /// <summary>
        /// Holds the sections in the order Parse read them and is set once, in the constructor.
        /// </summary>
        private readonly IList<Section> _sections;

        /// <summary>
        /// Parses an XML response from the eSales Percolator to an object hierarchy.
        /// </summary>
        public static new AdPlacementReport Parse(XmlScanner scanner)
        {
            XmlTree asXml = XmlTree.Parse(scanner);
            CheckElem(asXml, "function");
            CheckElem(asXml.FirstChild("function"), "report");
            XmlTree report = asXml.FirstChild("function").FirstChild("report");
            CheckElem(report, "time_interval", "sections");
            TimeInterval invl = TimeInterval.Parse(report.FirstChild("time_interval").Characters);
            var sections = new List<Section>();
            foreach (XmlTree section in report.FirstChild("sections").Children)
            {
                // Any child of sections other than section stops the whole parse with a
                // FormatException, so no partial report is returned.
                if (!section.Name.Equals("section")) throw new Valnovo.Util.Xml.FormatException("Unknown element in XML: " + section.Name);
                CheckElem(section, "ad", "placements");
                XmlTree ad = section.FirstChild("ad");
                CheckElem(ad, "ad_key");
                var a = new Ad(ad.FirstChild("ad_key").Characters);
                // Every child except ad_key becomes an attribute named after its element, with its
                // text as the value; for example, ad_key k1 and title Shoes give key k1 and
                // attribute title=Shoes.
                foreach (XmlTree child in ad.Children)
                {
                    string elemName = child.Name;
                    if (!elemName.Equals("ad_key"))
                    {
                        string elemVal = child.Characters;
                        a.AddAttribute(elemName, elemVal);
                    }
                }
                XmlTree placements = section.FirstChild("placements");
                var pl = new List<Placement>();
                // Unlike the sections loop, this loop does not check the element name of each
                // child of placements.
                foreach (XmlTree placement in placements.Children)
                {
                    CheckElem(placement, "path", "clicks", "displays");
                    string path = placement.FirstChild("path").Characters;
                   
                    // int.Parse throws on text that is not an integer or is out of range, such as
                    // an empty clicks element, so the parse fails instead of defaulting to zero.
                    int clicks = int.Parse(placement.FirstChild("clicks").Characters);
                    int displays = int.Parse(placement.FirstChild("displays").Characters);
                    // ctr is optional, and when its element is absent the Placement gets a null
                    // Rate.
                    Rate ctr = null;
                    if (placement.FirstChild("ctr") != null)
                    {
                        ctr = new Rate(placement.FirstChild("ctr").Characters.ParseJavaDouble());
                    }
                    pl.Add(new Placement(path, clicks, displays, ctr));
                }

                var s = new Section(a, pl);
                sections.Add(s);
            }
            return new AdPlacementReport(asXml, sections, invl);
        }

        /// <summary>
        /// Constructs an Report.AdPlacementReport.
        /// </summary>
        /// <exception cref="IllegalArgumentException">if any invalid argument.</exception>
        public AdPlacementReport(XmlTree asXml, List<Section> sections, TimeInterval invl) 
            : base(invl, asXml)
        {
            // Only sections is checked here, while invl and asXml are passed on to the base
            // constructor.
            if (sections == null)
            {
                throw new IllegalArgumentException("Argument sections can not be null");
            }
            _sections = new ReadOnlyList<Section>(sections);
        }

        /// <summary>
        /// A sorted list of AdPlacementReport.Sections.
        /// </summary>
        public IList<Section> Sections { get { return _sections; } }

        /// <summary>
        /// Each section is preceded by a blank row, and its placement rows follow a header row
        /// whose four columns match the four cells written per placement.
        /// </summary>
        public override void ExportToExcel(System.IO.FileInfo f)
        {
            ExcelWriter excelWriter = new ExcelWriter(f);
            excelWriter.Cell("Placements for Ads").NextRow();
            excelWriter.Cell("Time interval")
                .Cell(TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat))
                .Cell(TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).NextRow();

            foreach (var ads in Sections)
            {
                excelWriter.NextRow();
                excelWriter.Cell("Ad").NextRow();
                excelWriter.Cell("ad_key").Cell(ads.Ad.Key).NextRow();
                foreach (var attribute in ads.Ad.Attributes())
                {
                    excelWriter.Cell(attribute.Name).Cell(attribute.Value).NextRow();
                }
                excelWriter.NextRow();
                excelWriter.Cell("Placements").NextRow();
                excelWriter.Cell("Path").Cell("Clicks").Cell("Displays").Cell("CTR").NextRow();
                foreach (var placments in ads.Placements)
                {
                    // A placement with 0 displays exports NaN in the CTR column, because
                    // Placement.Ctr returns Rate.NaN() in that case. One with displays but no ctr
                    // element gets an empty cell, since Cell writes null as an empty string.
                    excelWriter.Cell(placments.Path).Cell(placments.Clicks).Cell(placments.Displays).Cell(placments.Ctr).NextRow();
                }
                excelWriter.NextRow();
            }
            // Flush runs before Close so that buffered rows reach the file.
            excelWriter.Flush();
            excelWriter.Close();
        }

        /// <summary>
        /// A section represents an Ad and in which panel types it is displayed in the requested time interval.
        /// </summary>
        public class Section
        {
            private readonly Ad _ad;
            private readonly List<Placement> _placements;

            /// <summary>
            /// Constructs an <c>Report.AdPlacementReport.Section</c>.
            /// </summary>
            public Section(Ad ad, List<Placement> placements)
            {
                _ad = ad;
                // The caller's list is stored by reference, so later changes to that list show
                // through Placements.
                _placements = placements;
            }

            /// <summary>
            /// The Ad that this section represents.
            /// </summary>
            public Ad Ad { get { return _ad; } }

            /// <summary>
            /// A list of all the ads placements.
            /// </summary>
            public List<Placement> Placements { get { return _placements; } }
        }
    }
}
