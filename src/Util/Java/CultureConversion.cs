/*
 * Turns a .NET culture into a Java-style locale string by replacing the dash between language and
 * region with an underscore.
 */
using System;
using System.Globalization;

namespace Valnovo.Util.Java
{
    class CultureConversion
    {
        internal static string ToJavaLocale(CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
            {
                throw new IllegalArgumentException("No culture info specified");
            }
            string netCultureName = cultureInfo.Name;
            // The invariant culture has an empty name and is rejected here.
            if(string.IsNullOrEmpty(netCultureName))
            {
                throw new IllegalArgumentException("Empty culture name");
            }

            // Only two-part names convert: en-US becomes en_US, while a neutral name like en or a
            // three-part name like sr-Latn-RS throws.
            string[] parts = netCultureName.Split('-');
            if (parts.Length != 2)
            {
                throw new IllegalArgumentException("Unsupported culture name: " + netCultureName);
            }
            else
            {
                return parts[0] + "_" + parts[1];
            }
        }
    }
}
