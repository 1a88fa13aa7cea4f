using System;
using System.Collections.Generic;
using Valnovo.ESales.Connector.Time;
using Valnovo.Util.Collection;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector.Report
{
	/// <summary>
	/// A report of the average order value for orders influenced by an Ad in a time interval and a timeline.
	/// The timeline may be specified as <see cref="TimelineType.DayInWeek"/>, <see cref="TimelineType.DayOfMonth"/> (relative time, unspecified year and month)
	/// or <see cref="TimelineType.HourOfDay"/>, <see cref="TimelineType.Create(Duration)"/> (absolute time).
	/// </summary>
    public class AdOrderValueReport : Report 
    {
        private readonly IList<Section> _sections;
        private readonly TimelineType _timelineType;

        /// <summary>
        /// Parses an XML response from the eSales Percolator to an object hierarchy.
        /// </summary>
        public static new AdOrderValueReport Parse(XmlScanner scanner)
        {
            XmlTree asXml = XmlTree.Parse(scanner);
            CheckElem(asXml, "function");
            CheckElem(asXml.FirstChild("function"), "report");
            XmlTree report = asXml.FirstChild("function").FirstChild("report");
            // The timeline type is required because its resolution gives each slot's end time
            // below.
            CheckElem(report, "timeline_type", "time_interval", "sections");
            TimelineType timelineType = TimelineType.Parse(report.FirstChild("timeline_type").Characters);
            TimeInterval invl = TimeInterval.Parse(report.FirstChild("time_interval").Characters);
            var sections = new List<Section>();
            foreach (XmlTree section in report.FirstChild("sections").Children)
            {
                if (!section.Name.Equals("section")) throw new Valnovo.Util.Xml.FormatException("Unknown element in XML: " + section.Name);
                CheckElem(section, "ad", "timeline");
                XmlTree ad = section.FirstChild("ad");
                CheckElem(ad, "ad_key");
                var a = new Ad(ad.FirstChild("ad_key").Characters);
                foreach (XmlTree child in ad.Children)
                {
                    string elemName = child.Name;
                    if (!elemName.Equals("ad_key"))
                    {
                        string elemVal = child.Characters;
                        a.AddAttribute(elemName, elemVal);
                    }
                }
                XmlTree timeline = section.FirstChild("timeline");
                // The CTR and AOV timelines are filled in the same loop, so index i refers to the
                // same slot in both. The export relies on this pairing.
                var ctrs = new Timeline<Rate>();
                var aovs = new Timeline<double>();
                foreach (XmlTree slot in timeline.Children)
                {
                    if (!slot.Name.Equals("slot")) throw new Valnovo.Util.Xml.FormatException("Unknown element in XML: " + slot.Name);
                    string name = slot.Attributes.GetValueOrDefault("name");
                    // A slot with no "name" attribute gets an empty name. This keeps it
                    // distinguishable from slots that only carry a start time.
                    if (name == null) name = "";
                    // Slots without a "start" attribute keep DateTime.MinValue for both start and
                    // end. The export treats that value as "no time" and numbers the slot instead.
                    DateTime start = DateTime.MinValue;
                    DateTime end = DateTime.MinValue;
                    string startStr;
                    if (slot.Attributes.TryGetValue("start", out startStr))
                    {
                        start = TimePoint.Parse(startStr, TimeZoneInfo.Local).ToDateTime();
                        // The end is the start moved forward by one resolution step. For example,
                        // with HOUR_OF_DAY a slot starting at 10:00 ends at 11:00.
                        end = timelineType.Resolution.Forward(start);
                    }
                    // A NaN AOV is kept as is; the export writes it as an empty cell.
                    double aov = slot.FirstChild("aov").Characters.ParseJavaDouble();
                    aovs.Add(new TimeSlot<double>(start, end, name, aov));
                    var ctr = new Rate(slot.FirstChild("ctr").Characters.ParseJavaDouble());
                    ctrs.Add(new TimeSlot<Rate>(start, end, name, ctr));
                }
                var s = new Section(a, ctrs, aovs);
                sections.Add(s);
            }
            return new AdOrderValueReport(asXml, sections, invl, timelineType);
        }

        /// <summary>
        /// Constructs an <c>AdOrderValueReport</c>.
        /// </summary>
        /// <exception cref="IllegalArgumentException">if any invalid argument.</exception>
        public AdOrderValueReport(XmlTree asXml, List<Section> sections, TimeInterval invl, TimelineType timelineType) : base(invl, asXml)
        {
            // The sections and timeline type are both required. TimelineType is printed in the
            // export header, and its resolution already shaped the slots.
            if (sections == null)
            {
                throw new IllegalArgumentException("Argument sections can not be null");
            }
            if (timelineType == null)
            {
                throw new IllegalArgumentException("Argument timelineType can not be null");
            }
            _sections = new ReadOnlyList<Section>(sections);
            _timelineType = timelineType;
        }

        /// <summary>
        /// The timeline type used for this AdOrderValueReport.
        /// </summary>
        public TimelineType TimelineType { get { return _timelineType; } }

        /// <summary>
        /// A sorted list of <see cref="Section"/>s.
        /// The order of the sections also depends on the timeline, see<br/>
        /// <see cref="AdOrderValueReport.AdOrderValueReport(XmlTree, List{Section}, TimeInterval, TimelineType)"/> for further description.
        /// </summary>
        public IList<Section> Sections { get { return _sections; } }

        public override void ExportToExcel(System.IO.FileInfo f)
        {
            // The AOV is written with two fixed decimals, for example 123.456 becomes "123.46".
            // The CTR uses Rate's percent format instead.
            string doubleFormat = "0.00";
            ExcelWriter excelWriter = new ExcelWriter(f);
            excelWriter.Cell("Order Value for Ads").NextRow();
            excelWriter.Cell("Timeline type").Cell(_timelineType).NextRow();
            excelWriter.Cell("Time interval")
                .Cell(TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat))
                .Cell(TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).NextRow();
            foreach (var section in _sections)
            {
                excelWriter.NextRow();
                excelWriter.Cell("Ad").NextRow();
                excelWriter.Cell("ad_key").Cell(section.Ad.Key).NextRow();
                foreach (var attribute in section.Ad.Attributes())
                {
                    excelWriter.Cell(attribute.Name).Cell(attribute.Value).NextRow();
                }

                excelWriter.NextRow();
                excelWriter.Cell("Timeline").NextRow();
                excelWriter.Cell("Time slot").Cell("CTR").Cell("Average Order Value").NextRow();
                // The loop runs over the AOV count and indexes Ctrs with the same i, which assumes
                // both timelines have the same length, as Parse builds them.
                for (int i = 0; i < section.Aovs.Count; i++)
                {
                    DateTime start = section.Aovs[i].SlotStartTime;
                    double aov = section.Aovs[i].Value;
                    // A NaN AOV, meaning no data or no orders, becomes an empty cell rather than
                    // the text "NaN".
                    string aovStr = Double.IsNaN(aov) ? "" : aov.ToString(doubleFormat);
                    
                    string time = section.Aovs[i].ToString();
                    if (time.Length == 0)
                    {
                        // When a slot has no start time, its 1-based position is used as the
                        // label. For example, the third slot is labelled "3".
                        time = start == DateTime.MinValue ? "" + (i + 1) : start.ToString(DateTimeFormat);
                    }
                       
                    excelWriter.Cell(time).Cell(section.Ctrs[i].Value).Cell(aovStr).NextRow();
                }
                excelWriter.NextRow();
            }
            excelWriter.Flush();
            excelWriter.Close();
        }

        /// <summary>
        /// A section represents an Ad and the average order value it generated in the requested time interval.<br/>
        /// The performance data for Ad is returned as timelines (sequences of slots with time intervals).
        /// The end of a TimeSlot is the start of the following TimeSlot in a Timeline. The slots are sorted in ascending order if there
        /// are start values for each slot, otherwise they are sorted by increasing value for their names or keys.
        /// </summary>
        public class Section
        {
            private readonly Ad _ad;
            private readonly Timeline<Rate> _ctrs;
            private readonly Timeline<double> _aovs;

            /// <summary>
            /// Construct a new <see cref="AdOrderValueReport.Section"/> instance.
            /// </summary>
            public Section(Ad ad, Timeline<Rate> ctrs, Timeline<double> aovs)
            {
                _ad = ad;
                _ctrs = ctrs;
                _aovs = aovs;
            }

            /// <summary>
            /// The ad that should be displayed in the section.
            /// </summary>
            public Ad Ad { get { return _ad; } }

            /// <summary>
            /// The click through rates for the Ad, all timelines have the same slots as <code>Aovs</code>. All Ctrs are present in the returned timeline even if there is no data for them. For Ctrs without data the value will be NaN.
            /// </summary>
            public Timeline<Rate> Ctrs { get { return _ctrs; } }

            /// <summary>
            /// The average order value for the Ad in the requested time interval and timeline, there is one <see cref="TimeSlot{T}"/> added for each timeslot in the requested timeline.<br/>
            /// If the the average order value is NAN for a slot it is because of that there is no data or it has order value 0.
            /// If all the <see cref="TimeSlot{T}"/>s has average order value NAN, it's because there have been no orders.
            /// </summary>
            public Timeline<double> Aovs { get { return _aovs; } }
        }
    }
}
