/*
 * Parses and formats doubles with a fixed English culture, so the text form does not change with
 * the machine's current culture.
 */
using System.Globalization;

namespace Valnovo.ESales.Connector {
  internal static class StringConversion {
    static readonly CultureInfo ENGLISH = CultureInfo.CreateSpecificCulture("en");

    internal static double ParseJavaDouble(this string javaDouble) {
      return double.Parse(javaDouble, ENGLISH);
    }

    internal static string SerializeJavaDouble(this double value) {
      return value.ToString(ENGLISH);
    }
  }
}
