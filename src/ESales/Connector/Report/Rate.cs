using System;
using System.Text;

namespace Valnovo.ESales.Connector.Report
{
	/// <summary>
	/// Rate expresses a value between <code>[0, 1]</code> in various ways for convenience and readability.<br/>
	/// Rate uses numeric format strings for converting a double to a string. 
	/// </summary>
    public class Rate
    {
        private readonly double _v;

        /// <summary>
        /// A Rate with the value nan.
        /// </summary>
        public static Rate NaN()
        {
            // Each call creates a new instance.
            return new Rate(Double.NaN);
        }

    	/// <summary>
        /// Construct a new <see cref="Rate"/> instance.
        /// </summary>
        public Rate(double v)
        {
            _v = v;
        }

        /// <summary>
        /// Returns the Rate expressed with 2 decimals in the Locale's percent format.
        /// </summary>
        /// <returns>a <see cref="String"/> with the Rate expressed in percent.</returns>
        public override string ToString()
        {
            return Percent(2);
        }

        /// <summary>
        /// Returns the Rate expressed as a percent.
        /// </summary>
        /// <param name="decimals">number of decimals</param>
        /// <returns>a <see cref="String"/> with the Rate expressed in percent.</returns>
        public string Percent(int decimals)
        {
            // NaN is returned as the plain text "NaN" instead of being formatted.
            if (double.IsNaN(_v)) return "" + _v;
            // The "P" format multiplies by 100 and uses the current culture. For example, 0.1234
            // with 2 decimals gives "12.34 %" or "12,34 %", depending on the culture.
            return _v.ToString("P" + decimals);
        }

        /// <summary>
        /// Returns the Rate expressed as a permille.
        /// </summary>
        /// <param name="decimals">number of decimals</param>
        /// <returns>a <see cref="String"/> with rate expressed in permille.</returns>
        public string PerMille(int decimals)
        {
            if (Double.IsNaN(_v)) return "" + _v;
            StringBuilder pattern = new StringBuilder();
            pattern.Append("#0");
            if (decimals > 0)
            {
                pattern.Append(".");
                // For example, 3 decimals gives the pattern "#0.000 ‰".
                for (int i = 0; i < decimals; i++) pattern.Append("0");
            }
            // In a custom .NET format, the per-mille sign multiplies the value by 1000. For
            // example, 0.0123 with 1 decimal gives "12.3 ‰".
            pattern.Append(" ‰");
            return _v.ToString(pattern.ToString());
        }

        /// <summary>
        /// Returns the value of the rate.
        /// </summary>
        public double Value { get { return _v; } }
    }
}
