using Valnovo.ESales.Connector.Report;
using Valnovo.Util.Xml;

namespace Valnovo.ESales.Connector.Report
{
    /// <summary>
    /// A Placement represents a panel type in which an Ad is displayed in.
    /// </summary>
    public class Placement
    {
        private readonly string _path;
        private readonly int _clicks;
        private readonly int _displays;
        private readonly Rate _ctr;

        /// <summary>
        /// Construct a new <see cref="Placement"/> instance.
        /// </summary>
        public Placement(string path, int clicks, int displays, Rate ctr)
        {
            _path = path;
            _clicks = clicks;
            _displays = displays;
            _ctr = ctr;
        }

        /// <summary>
        /// The path of the placement.
        /// </summary>
        public string Path { get { return _path; } }

        /// <summary>
        /// The clicks that has been made from this placement to this Ad.
        /// </summary>
        public int Clicks { get { return _clicks; } }

        /// <summary>
        /// The displays that has been made on the placement of this Ad.
        /// </summary>
        public int Displays { get { return _displays; } }


        /// <summary>
        /// The click through rate for this placement and Ad.
        /// </summary>
        public Rate Ctr
        {
            // With zero displays the rate is undefined, so NaN is returned no matter what was
            // stored. ToString still shows the stored value.
            get { return _displays != 0 ? _ctr : Rate.NaN(); }
        }

        public override string ToString()
        {
            return "Placement{" +
                    "path='" + _path + '\'' +
                    ", clicks=" + _clicks +
                    ", displays=" + _displays +
                    ", ctr=" + _ctr +
                    '}';
        }
    }
}
