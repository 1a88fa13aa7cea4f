/*
 * Turns arbitrary text into a lowercase identifier made only of ASCII letters, digits, underscores
 * and single dashes, with an underscore prefix if it would begin with a digit. For example, "Café
 * Noir!" becomes "cafe noir!" after lowering and accent folding, "cafe-noir-" after dash
 * replacement, and "cafe-noir" after stripping.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
namespace Valnovo.Util.String
{
    public static class Slugifier
	{
        private static readonly Regex DashSpecialRegex = new Regex(@"[^_a-z0-9]");
        private static readonly Regex DashesRegex = new Regex(@"-+");
        private static readonly Regex NotNumberRegex = new Regex(@"^[0-9].*");

        public static string Slugify(this string name)
        {
            if (name == null)
            {
                return null;
            }

            name = name.ToLowerInvariant();
            name = ReplaceChars(name, "àáäåâèéëêìíïîòóöôùúüûñç", "aaaaaeeeeiiiioooouuuunc");

            // Every other character becomes a dash, including '-' itself and any accented letter
            // not in the fold table; runs of dashes are then collapsed to one.
            name = DashSpecialRegex.Replace(name, "-");
            name = DashesRegex.Replace(name, "-");
            name = Strip(name, '-');

            // A leading digit gets an underscore, so "2 Plans" ends as "_2-plans".
            if (NotNumberRegex.IsMatch(name))
            {
                name = "_" + name;
            }
            return name;
        }

        /// <summary>
        /// Trims ch from both ends. For "--ab-", start is 2 and stop is 3, giving "ab"; all-dash or
        /// empty input gives "".
        /// </summary>
        private static string Strip(string name, char ch)
        {
            int start;
            char[] name_ch = name.ToCharArray();
            for (start = 0; start < name.Length && name_ch[start] == ch; start++) { }

            int stop;
            for (stop = name.Length - 1; stop >= start && name_ch[stop] == ch; stop-- ) { }

            name = name.Substring(start, stop - start + 1);
            return name;
        }

        /// <summary>
        /// Maps each character found in searchChars to the character at the same index in
        /// replaceChars, so the two strings must line up position by position.
        /// </summary>
        private static string ReplaceChars(string name, string searchChars, string replaceChars)
		{
			StringBuilder builder = new StringBuilder();
            foreach (char ch in name.ToCharArray())
            {
				int index = searchChars.IndexOf(ch);
				if (index >= 0)
				{
                    builder.Append(replaceChars[index]);
				}
				else
				{
					builder.Append(ch);
				}
			}
            return builder.ToString();

        }

    }
}
