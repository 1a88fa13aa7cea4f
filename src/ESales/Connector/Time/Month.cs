/*
 * Supplies the months of the year as twelve shared instances, each holding its number (1 for
 * January through 12 for December) and its English name. The private constructor is called only by
 * the static fields, so these are the only instances and the default reference equality is enough
 * to compare them. All, FromNumber and ForStartOfQuarter map a list or an integer onto those
 * instances. The two lookups throw IllegalArgumentException for values outside 1–12 or 1–4.
 */
using System;
using System.Collections.Generic;

namespace Valnovo.ESales.Connector.Time {
    /// <summary>
    /// Represents a month of the year. TheConnector can take advantage of this feature when
    /// cutting date histograms into months. The class cannot be subclassed.
    /// </summary>
    public class Month {
        /// <summary>
        /// Static initializers run before any static member is used, so the properties and All
        /// below never return a null month.
        /// </summary>
        private static readonly Month _JANUARY = new Month(1, "January");
        private static readonly Month _FEBRUARY = new Month(2, "February");
        private static readonly Month _MARCH = new Month(3, "March");
        private static readonly Month _APRIL = new Month(4, "April");
        private static readonly Month _MAY = new Month(5, "May");
        private static readonly Month _JUNE = new Month(6, "June");
        private static readonly Month _JULY = new Month(7, "July");
        private static readonly Month _AUGUST = new Month(8, "August");
        private static readonly Month _SEPTEMBER = new Month(9, "September");
        private static readonly Month _OCTOBER = new Month(10, "October");
        private static readonly Month _NOVEMBER = new Month(11, "November");
        private static readonly Month _DECEMBER = new Month(12, "December");

        public static Month January {
            get {
                return _JANUARY;
            }
        }

        public static Month February {
            get {
                return _FEBRUARY;
            }
        }

        public static Month March {
            get {
                return _MARCH;
            }
        }

        public static Month April {
            get {
                return _APRIL;
            }
        }

        public static Month May {
            get {
                return _MAY;
            }
        }

        public static Month June {
            get {
                return _JUNE;
            }
        }

        public static Month July {
            get {
                return _JULY;
            }
        }

        public static Month August {
            get {
                return _AUGUST;
            }
        }

        public static Month September {
            get {
                return _SEPTEMBER;
            }
        }

        public static Month October {
            get {
                return _OCTOBER;
            }
        }

        public static Month November {
            get {
                return _NOVEMBER;
            }
        }

        public static Month December {
            get {
                return _DECEMBER;
            }
        }
        /// <summary>
        /// Builds a new list on every call, January first, so a caller may change the returned list
        /// without affecting other callers.
        /// </summary>
        public static List<Month> All {
            get {
                return new List<Month>() {January, February, March, April, May, June, July, August, September, October, November, December};
            }
        }
        private readonly int _number;

        private readonly String _name;

        /// <summary>
        /// Stores the number and name without checks; the only callers are the twelve static fields
        /// above, which pass consistent pairs.
        /// </summary>
        private Month(int number, String name) {
            this._number = number;
            this._name = name;
        }

        /// <summary>
        /// Returns the English name, e.g. "March", not the number.
        /// </summary>
        public override String ToString() {
            return _name;
        }
        /// <summary>
        /// Month number. <tt>January</tt> = 1.
        /// </summary>
        public int Number {
            get { return _number; }
        }

        /// <summary>
        /// Gets the month object for the first month of the supplied quarter.
        /// </summary>
        /// <param name="quarter">The quarter (1..4).</param>
        /// <returns>The corresponding <see cref="Month"/>.</returns>
        public static Month ForStartOfQuarter(int quarter) {
            // Quarter n maps to month 3n - 2; for example, quarter 3 gives July (3*3 - 2 = 7).
            switch (quarter) {
                case 1:
                    return January;
                case 2:
                    return April;
                case 3:
                    return July;
                case 4:
                    return October;
                default:
                    throw new IllegalArgumentException("No such quarter: " + quarter + ".");
            }
        }

        /// <summary>
        /// Gets the month object for the supplied month number.
        /// </summary>
        /// <param name="n">The month number (1..12).</param>
        /// <returns>The corresponding <see cref="Month"/>.</returns>
        public static Month FromNumber(int n) {
            // Linear scan over a freshly built list of twelve months; a number such as 0 or 13
            // matches nothing and falls through to the exception.
            foreach (Month month in All) {
                if (month.Number == n) {
                    return month;
                }
            }
            throw new IllegalArgumentException("No month with this number: " + n + ".");
        }
    }
}
