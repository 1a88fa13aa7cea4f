/*
 * Reads an ad conversion report from XML into memory and writes it out as a spreadsheet. Parse
 * walks function/report and takes the report's resolution and time interval. It turns each section
 * element into a Section: an Ad built from the children of the ad element, plus three rate
 * timelines with one slot per slot element. The three timelines of a section are filled in the
 * same loop, so index i in each refers to the same slot, and ExportToExcel relies on this when it
 * prints them side by side. Ad keeps its attributes in a dictionary keyed by name and hands them
 * out sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Text;
using Valnovo.ESales.Connector.Time;
using Valnovo.Util.Collection;
using Valnovo.Util.Java;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector.Report
{
    /// <summary>
    /// Identified by a non-blank key; everything else is a named string attribute, and the start
    /// and end times are derived from the attributes named start_time and end_time.
    /// </summary>
    public class Ad
    {
        /// <summary>
        /// Immutable name/value pair whose ordering uses the name alone, so two attributes with the
        /// same name and different values compare as equal.
        /// </summary>
        public class Attribute : IComparable<Attribute>
        {
            private string _name;
            private string _value;

            public Attribute(String name, String value)
            {
                // A name made only of spaces is rejected too; the value may be empty but not null.
                if (name == null || "" == name.Trim())
                {
                    throw new IllegalArgumentException("Argument name can not be null or empty.");
                }
                if (value == null)
                {
                    throw new IllegalArgumentException("Argument value can not be null");
                }
                _name = name;
                _value = value;
            }

            public String Name
            {
                get { return _name; }
            }

            public String Value
            {
                get { return _value; }
            }

            public override string ToString()
            {
                return (Name + ":" + Value);
            }

            public int CompareTo(Attribute other)
            {
                if (other == null)
                {
                    throw new IllegalArgumentException("Compared attribute is null");
                }
                // string.CompareTo compares using the current culture, so the sort order of
                // attribute names can depend on the culture of the running thread.
                return Name.CompareTo(other.Name);
            }
        }

        private readonly String _key;
        /// <summary>
        /// Keyed by the attribute's own name, so each name appears at most once.
        /// </summary>
        private readonly IDictionary<String, Attribute> _attributeMap;

        public Ad(String key)
        {
            // Whitespace-only keys fail as well, because the check trims before measuring.
            if (key == null || key.Trim().Length == 0)
            {
                throw new IllegalArgumentException("Illegal value for argument key.");
            }
            _key = key;
            _attributeMap = new Dictionary<String, Attribute>();
        }

        public void AddAttribute(String name, String value)
        {
            // Indexer assignment means a second attribute with the same name replaces the first
            // instead of throwing; a null or blank name throws from the Attribute constructor.
            _attributeMap[name] = new Attribute(name, value);
        }

        public String Key
        {
            get { return _key; }
        }

        public DateTime? StartTime
        {
            get
            {
                Attribute attribute;
                // An absent attribute yields null. A present value is handed to TimePoint.Parse
                // with the local zone on every read, because nothing is cached.
                if (!_attributeMap.TryGetValue("start_time", out attribute))
                {
                    return null;
                }
                String startTime = attribute.Value;
                return TimePoint.Parse(startTime, TimeZoneInfo.Local).ToDateTime();
            }
        }

        public DateTime? EndTime
        {
            get
            {
                // Same lookup and parsing as StartTime, for the end_time attribute.
                Attribute attribute;
                if (!_attributeMap.TryGetValue("end_time", out attribute))
                {
                    return null;
                }
                String endTime = attribute.Value;
                return TimePoint.Parse(endTime, TimeZoneInfo.Local).ToDateTime();
            }
        }

        public List<Attribute> Attributes()
        {
            // Built fresh on each call and sorted with Attribute.CompareTo, that is by name, so
            // callers get a name order that the dictionary itself does not provide.
            List<Attribute> attributes = new List<Attribute>(_attributeMap.Values);
            attributes.Sort();
            return attributes;
        }

        public String AttributeValue(String name)
        {
            Attribute attribute;
            // Returns null for a missing name, so an attribute whose value is the empty string can
            // be told apart from one that is absent.
            if (!_attributeMap.TryGetValue(name, out attribute))
            {
                return null;
            }
            else
            {
                return attribute.Value;
            }
        }

        public override string ToString()
        {
            StringBuilder output = new StringBuilder();
            output.Append("Ad{key='" + Key + "', attributes=[");
            // isFirst puts the separator only between entries: key k1 with attributes b=2 and a=1
            // gives Ad{key='k1', attributes=[a:1, b:2]}.
            Boolean isFirst = true;
            foreach (Attribute attribute in Attributes())
            {
                if (!isFirst)
                {
                    output.Append(", ");
                }
                else
                {
                    isFirst = false;
                }
                output.Append(attribute.Name).Append(':').Append(attribute.Value);
            }
            return output.Append("]}").ToString();
        }
    }

    public class AdConversionReport : Report
    {
        /// <summary>
        /// One ad's results: the campaign's average rate plus three timelines that Parse fills with
        /// the same slots in the same order.
        /// </summary>
        public class Section
        {
            private Ad _ad;
            private Timeline<Rate> _crWithAd;
            private Timeline<Rate> _crWithoutAd;
            private Timeline<Rate> _crCampaign;
            /// <summary>
            /// Single figure read from avg_cr_campaign, kept apart from the per-slot campaign
            /// timeline.
            /// </summary>
            private Rate _avgCrCampaign;

            public Section(Ad ad, Rate avgCrCampaign, Timeline<Rate> crWithAd, Timeline<Rate> crWithoutAd,
                           Timeline<Rate> crCampaign)
            {
                _ad = ad;
                _avgCrCampaign = avgCrCampaign;
                _crWithAd = crWithAd;
                _crWithoutAd = crWithoutAd;
                _crCampaign = crCampaign;
            }

            public Ad Ad
            {
                get { return _ad; }
            }

            public Rate AverageCampaignConversionRate
            {
                get { return _avgCrCampaign; }
            }

            public Timeline<Rate> ConversionRateWithAd
            {
                get { return _crWithAd; }
            }

            public Timeline<Rate> ConversionRateWithoutAd
            {
                get { return _crWithoutAd; }
            }

            public Timeline<Rate> ConversionRateForCampaign
            {
                get { return _crCampaign; }
            }
        }

        /// <summary>
        /// Read-only wrapper set in the constructor; sections keep the order they had in the XML.
        /// </summary>
        private readonly IList<Section> _sections;
        /// <summary>
        /// Length of every timeline slot; each slot's end time is derived from it instead of being
        /// read from the XML.
        /// </summary>
        private readonly Duration _resolution;

        public static AdConversionReport Parse(XmlScanner scanner)
        {
            XmlTree input = XmlTree.Parse(scanner);
            // The report is expected under function/report; each CheckElem call is given the child
            // names that the following lines read from that element.
            CheckElem(input, new string[] {"function"});
            CheckElem(input.FirstChild("function"), new string[] {"report"});
            XmlTree report = input.FirstChild("function").FirstChild("report");
            CheckElem(report, new string[] {"resolution", "time_interval", "sections"});

            Duration resolution = Duration.Parse(report.FirstChild("resolution").Characters);
            TimeInterval interval = TimeInterval.Parse(report.FirstChild("time_interval").Characters);

            List<Section> sections = new List<Section>();
            // Any child of sections that is not named section aborts the whole parse with a
            // FormatException.
            foreach (XmlTree section in report.FirstChild("sections").Children)
            {
                String sectionName = section.Name;
                if (!sectionName.Equals("section"))
                {
                    throw new Valnovo.Util.Xml.FormatException("Unknown element in XML: " + sectionName);
                }
                CheckElem(section, new String[] {"ad", "timeline"});
                XmlTree ad = section.FirstChild("ad");
                CheckElem(ad, new String[] {"ad_key"});

                Ad adObject = new Ad(ad.FirstChild("ad_key").Characters);
                // Every child of ad except ad_key becomes an attribute named after the element,
                // including start_time and end_time, which Ad.StartTime and Ad.EndTime parse
                // later.
                foreach (XmlTree attr in ad.Children)
                {
                    String attrName = attr.Name;
                    if (!attrName.Equals("ad_key"))
                    {
                        String attrValue = attr.Characters;
                        adObject.AddAttribute(attrName, attrValue);
                    }
                }

                // The text is turned into a double with StringConversion.ParseJavaDouble before
                // being wrapped in a Rate; the per-slot values below are read the same way.
                Rate avgCrCampaign = new Rate(StringConversion.ParseJavaDouble(section.FirstChild("avg_cr_campaign").Characters));

                XmlTree timeline = section.FirstChild("timeline");
                Timeline<Rate> crWithAd = new Timeline<Rate>();
                Timeline<Rate> crWithoutAd = new Timeline<Rate>();
                Timeline<Rate> crCampaign = new Timeline<Rate>();
                // Each slot element adds one TimeSlot to all three timelines, so they have equal
                // length and matching indexes, and the three rates of a slot share its start and
                // end.
                foreach (XmlTree slot in timeline.Children)
                {
                    if (!slot.Name.Equals("slot"))
                    {
                        throw new Valnovo.Util.Xml.FormatException("Unknown element in XML: " + slot.Name);
                    }
                    CheckAttr(slot, new string[] {"start"});

                    // A slot carries only a start attribute; its end is the start moved forward by
                    // the report resolution.
                    DateTime startTime = TimePoint.Parse(slot.Attributes["start"], TimeZoneInfo.Local).ToDateTime();
                    DateTime endTime = resolution.Forward(startTime);
                    Rate crWithAdValue = new Rate(StringConversion.ParseJavaDouble(slot.FirstChild("cr_w_ad").Characters));
                    crWithAd.Add(new TimeSlot<Rate>(startTime, endTime, "", crWithAdValue));
                    Rate crWithoutAdValue =
                        new Rate(StringConversion.ParseJavaDouble(slot.FirstChild("cr_wo_ad").Characters));
                    crWithoutAd.Add(new TimeSlot<Rate>(startTime, endTime, "", crWithoutAdValue));
                    Rate crCampaignValue =
                        new Rate(StringConversion.ParseJavaDouble(slot.FirstChild("cr_campaign").Characters));
                    crCampaign.Add(new TimeSlot<Rate>(startTime, endTime, "", crCampaignValue));
                }
                Section s = new Section(adObject, avgCrCampaign, crWithAd, crWithoutAd, crCampaign);
                sections.Add(s);
            }

            // The whole parsed tree goes to the base Report along with the interval, next to the
            // parsed sections.
            return new AdConversionReport(input, sections, interval, resolution);
        }

        public AdConversionReport(XmlTree asXml, List<Section> sections, TimeInterval invl, Duration resolution)
            : base(invl, asXml)
        {
            if (sections == null)
            {
                throw new IllegalArgumentException("Argument sections cannot be null");
            }
            if (resolution == null)
            {
                throw new IllegalArgumentException("Argument resolution cannot be null");
            }
            // Callers see the sections only through this read-only wrapper, so the Sections
            // property cannot be used to add or remove sections.
            _sections = new ReadOnlyList<Section>(sections);
            _resolution = resolution;
        }

        public Duration Resolution
        {
            get { return _resolution; }
        }

        public IList<Section> Sections
        {
            get { return _sections; }
        }

        /// <summary>
        /// Writes one sheet from top to bottom. It starts with a title row, the resolution and the
        /// interval's start and end in local time. Each section then gets a blank row, the ad key,
        /// its attributes sorted by name, another blank row and a slot table with one row per slot.
        /// </summary>
        public override void ExportToExcel(System.IO.FileInfo f)
        {
            ExcelWriter writer = new ExcelWriter(f);
            writer.Cell("Conversion Rate for Ads").NextRow();
            writer.Cell("Resolution").Cell(_resolution).NextRow();
            writer.Cell("Time interval").Cell(TimeInterval.Start(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).Cell(TimeInterval.End(TimeZoneInfo.Local).ToDateTime().ToString(DateTimeFormat)).NextRow();
            foreach (Section section in Sections)
            {
                writer.NextRow();
                writer.Cell("Ad").NextRow();
                writer.Cell("ad_key").Cell(section.Ad.Key).NextRow();
                foreach (Ad.Attribute attribute in section.Ad.Attributes())
                {
                    writer.Cell(attribute.Name).Cell(attribute.Value).NextRow();
                }
                writer.NextRow();
                writer.Cell("Timeline").NextRow();
                writer.Cell("Time slot").Cell("CR with ad").Cell("CR without ad").Cell("CR for campaign").NextRow();
                // The loop runs over the campaign timeline's count and indexes the other two with
                // the same i, which works because Parse fills all three together; each row's time
                // is the slot start from the with-ad timeline.
                for (int i = 0; i < section.ConversionRateForCampaign.Count; i++)
                {
                    writer.Cell(section.ConversionRateWithAd[i].SlotStartTime.ToString(DateTimeFormat)).Cell(section.ConversionRateWithAd[i].Value).Cell(section.ConversionRateWithoutAd[i].Value).Cell(section.ConversionRateForCampaign[i].Value).NextRow();
                }
                writer.NextRow();
            }
            writer.Flush();
            writer.Close();
        }
    }
}
