/*
 * Reads a top-selling-searches report from XML and writes it to a spreadsheet. Parse reads the
 * time interval, the two window bounds and one Section for each section element, keeping the XML
 * order. The constructor wraps that list read-only, and ExportToExcel prints the header values
 * followed by a rank, phrase and units table.
 */
using System;
using System.Collections.Generic;
using Valnovo.ESales.Connector.Time;
using Valnovo.Util.Collection;
using Valnovo.Util.Java;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector.Report
{
    public class TopSellingSearchesReport : Report
    {
        private readonly IList<Section> sections;
        /// <summary>
        /// Both window bounds are taken from the XML as plain integers and are not checked against
        /// each other or against the ranks.
        /// </summary>
        private readonly int windowFirst;
        private readonly int windowLast;

        public static TopSellingSearchesReport Parse(XmlScanner scanner)
        {
            XmlTree input = XmlTree.Parse(scanner);
            CheckElem(input, new string[] {"function"});
            CheckElem(input.FirstChild("function"), new string[] {"report"});
            XmlTree report = input.FirstChild("function").FirstChild("report");
            CheckElem(report, new string[] {"time_interval", "sections"});
            TimeInterval interval = TimeInterval.Parse(report.FirstChild("time_interval").Characters);
            // The report element is checked a second time, now with the names needed for the
            // window bounds; int.Parse throws System.FormatException on text that is not a whole
            // number.
            CheckElem(report, new string[] {"window_first", "window_last", "sections"});
            int windowFirst = int.Parse(report.FirstChild("window_first").Characters);
            int windowLast = int.Parse(report.FirstChild("window_last").Characters);
            List<Section> sections = new List<Section>();
            foreach (XmlTree section in report.FirstChild("sections").Children)
            {
                if (!section.Name.Equals("section"))
                {
                    throw new Valnovo.Util.Xml.FormatException("Unknown element in XML: " + section.Name);
                }
                CheckElem(section, new string[] {"rank", "phrase", "purchased_units"});

                // Sections keep the XML order; rank is stored as given and is not used for
                // sorting.
                int rank = int.Parse(section.FirstChild("rank").Characters);
                string phrase = section.FirstChild("phrase").Characters;
                int purchasedUnits = int.Parse(section.FirstChild("purchased_units").Characters);
                Section s = new Section(rank, phrase, purchasedUnits);
                sections.Add(s);
            }
            return new TopSellingSearchesReport(input, sections, interval, windowFirst, windowLast);
        }

        public IList<Section> Sections
        {
            get { return sections; }
        }

        public int WindowFirst
        {
            get { return windowFirst; }
        }

        public int WindowLast
        {
            get { return windowLast; }
        }

        public TopSellingSearchesReport(XmlTree asXml, List<Section> sections, TimeInterval interval, int windowFirst,
                                        int windowLast) : base(interval, asXml)
        {
            if (sections == null)
            {
                throw new IllegalArgumentException("Argument sections can't be null");
            }

            // Callers get a read-only view, so the Sections property cannot be used to add or
            // remove entries.
            this.sections = new ReadOnlyList<Section>(sections);
            this.windowFirst = windowFirst;
            this.windowLast = windowLast;
        }

        public override void ExportToExcel(System.IO.FileInfo file)
        {
            ExcelWriter writer = new ExcelWriter(file);
            writer.Cell("Top selling searches report").NextRow();
            writer
                .Cell("Time interval")
                .Cell(TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat))
                .Cell(TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat))
                .NextRow();
            writer.Cell("Window first").Cell(windowFirst).NextRow();
            writer.Cell("Window last").Cell(windowLast).NextRow();
            // The three header cells are written without ending the row, and each section below
            // starts with NextRow, so data rows begin under the header; with no sections the
            // header row is the last row written.
            writer.NextRow();
            writer.Cell("Rank");
            writer.Cell("Phrase");
            writer.Cell("Purchased units");
            foreach (Section section in sections)
            {
                writer.NextRow();
                writer.Cell(section.Rank);
                writer.Cell(section.Phrase);
                writer.Cell(section.PurchasedUnits);
            }
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Plain holder for one ranked search phrase and the units bought through it; it does no
        /// checking of its own.
        /// </summary>
        public class Section
        {
            private int _rank;
            private string _phrase;
            private int _purchasedUnits;

            public Section(int rank, string phrase, int purchasedUnits)
            {
                _rank = rank;
                _phrase = phrase;
                _purchasedUnits = purchasedUnits;
            }

            public int Rank
            {
                get { return _rank; }
            }

            public string Phrase
            {
                get { return _phrase; }
            }

            public int PurchasedUnits
            {
                get { return _purchasedUnits; }
            }
        }
    }
}
